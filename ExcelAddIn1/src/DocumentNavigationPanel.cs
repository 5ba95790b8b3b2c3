/*
 * Builds a one-row WinForms toolbar for choosing a document, stepping or jumping between its
 * pages, searching it, and driving the image OCR and snip buttons. It reports each user action to
 * its host through events and does not act on them itself. The host pushes state back through
 * UpdateDocuments, UpdatePageStatus, UpdateSearchResults and the Set methods, and many of these
 * re-post themselves with BeginInvoke when called off the UI thread. A hidden combo box holds the
 * document list and the current selection, while a button whose context menu is rebuilt on each
 * opening is the visible picker and sets the combo's index. A dictionary keyed by path or display
 * name remembers a last page per document, saved as pages or selections change and restored on a
 * switch. The strip's height is recomputed from the search box, the icon buttons and the visible
 * children whenever the font, padding, mode or inserted controls change.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ExcelAddIn1.Properties;

namespace ExcelAddIn1
{
    public class DocumentNavigationPanel : UserControl
    {
        /// <summary>
        /// Point size of the icon glyph on the image OCR button; the button's square size comes
        /// from GetNavigationIconButtonSize, not from this value.
        /// </summary>
        private const float ImageOcrButtonIconFontSize = 6.25f;
        // ===== CONTROLS =====
        private FlowLayoutPanel _navigationPanel;
        private Label _lblDocument;
        /// <summary>
        /// Kept hidden in every path here; it is the backing list and selection model, and its
        /// SelectedIndexChanged handler is where document switches are processed.
        /// </summary>
        private ComboBox _comboDocuments;
        /// <summary>
        /// The visible document chooser; its click opens _documentPickerMenu, rebuilt from the
        /// combo's items each time.
        /// </summary>
        private Button _btnDocumentPicker;
        private Button _btnAddDocument;
        private ContextMenuStrip _documentPickerMenu;
        /// <summary>
        /// Plain panel holding the previous and next buttons at fixed positions set by
        /// LayoutPageNavButtons, so the pair counts as one item in the flow layout.
        /// </summary>
        private Panel _pageNavHost;
        private Button _btnPrevPage;
        private Button _btnNextPage;
        private Label _lblPageTitle;
        private Label _lblPageStatus;
        private TextBox _txtPageNumber;
        private TextBox _txtSearch;
        private Label _lblSearchResults;
        private ProgressBar _loadingSpinner;
        private Button _btnRunImageOcr;
        private Button _btnAutoMoveAfterSnip;
        private Button _btnCancelSnip;

        // ===== STATE =====
        private bool _suppressDocumentSelection;
        /// <summary>
        /// Controls inserted by AddControlAfterDocumentPicker, in display order; the list lets each
        /// insert remove and re-place the whole group as one block.
        /// </summary>
        private readonly List<Control> _controlsAfterDocumentPicker = new List<Control>();
        /// <summary>
        /// Same role as the list above, for controls anchored after the page status label.
        /// </summary>
        private readonly List<Control> _controlsAfterPageScroller = new List<Control>();
        private bool _compactDocumentPickerMode;
        private bool _verticalPageNavMode;
        /// <summary>
        /// When true, the image OCR button stays hidden even if SetImageOcrButtonVisible(true) is
        /// called.
        /// </summary>
        private bool _suppressImageOcrButton;
        /// <summary>
        /// Current and total page as last reported by UpdatePageStatus, both 0 when no document is
        /// loaded; typed page input is clamped against the total and discarded when the total is 0.
        /// </summary>
        private int _currentPage;
        private int _currentTotalPages;
        private ToolTip _toolTip;
        /// <summary>
        /// Read by the auto-move and cancel button painters to pick dark or light colors, so
        /// ApplyTheme must set it before calling them.
        /// </summary>
        private bool _useDarkTheme;

        /// <summary>
        /// Press-and-hold timing: the first repeat comes 400 ms after the press, then one every 50
        /// ms while held.
        /// </summary>
        private const int PageNavRepeatInitialMs = 400;
        private const int PageNavRepeatFastMs = 50;
        private Timer _pageNavRepeatTimer;
        /// <summary>
        /// Direction of the running repeat: -1 previous, +1 next, 0 stopped.
        /// </summary>
        private int _pageNavRepeatSign;
        /// <summary>
        /// Set on a left mouse press so the Click that follows the release does not step a second
        /// page; clicks raised without a preceding press, such as from the keyboard, step normally.
        /// </summary>
        private bool _suppressPageNavClickFromMouse;
        /// <summary>
        /// Button holding mouse capture during a hold, released in StopPageNavRepeat.
        /// </summary>
        private Button _pageNavCapturingButton;

        /// <summary>
        /// The panel only raises these; the subscriber moves pages, loads documents and runs
        /// searches, then reports back through the public update methods.
        /// </summary>
        public event EventHandler<DocumentChangedEventArgs> DocumentChanged;
        public event EventHandler PagePrevious;
        public event EventHandler PageNext;
        public event EventHandler<PageRequestedEventArgs> PageRequested;
        public event EventHandler<SearchTextChangedEventArgs> SearchTextChanged;
        public event EventHandler SearchNext;
        public event EventHandler RunImageOcrRequested;
        public event EventHandler AddDocumentRequested;
        public event EventHandler CancelSnipRequested;
        public event EventHandler<SnipAutoMoveDirectionChangedEventArgs> SnipAutoMoveDirectionChanged;

        // stores last chosen page for each document
        private Dictionary<string, int> _documentLastPage = new Dictionary<string, int>();
        /// <summary>
        /// Index whose page is saved to _documentLastPage when the selection next changes; -1 means
        /// there is nothing to save.
        /// </summary>
        private int _lastSelectedDocumentIndex = -1;
        /// <summary>
        /// Field initializers run before the constructor body, so the auto-move button first paints
        /// with the configured default direction.
        /// </summary>
        private SnipAutoMoveDirection _autoMoveDirection = LoadDefaultAutoMoveDirection();

        public DocumentNavigationPanel()
        {
            // Sets the scaling mode and a provisional 800x40 size; CreateNavigationPanel then
            // replaces the height with the computed strip height.
            InitializeComponent();
            CreateNavigationPanel();
        }

        /// <summary>
        /// An explicit back color wins over both theme defaults. Only direct children of the flow
        /// panel are recolored, so the previous and next buttons inside _pageNavHost are not set
        /// individually here.
        /// </summary>
        public void ApplyTheme(bool useDark, Color? explicitBackColor = null)
        {
            _useDarkTheme = useDark;
            var bg = explicitBackColor ?? (useDark ? ColorTranslator.FromHtml("#212121") : SystemColors.ControlLight);
            var fg = useDark ? Color.WhiteSmoke : SystemColors.ControlText;

            if (_navigationPanel != null)
            {
                _navigationPanel.BackColor = bg;
            }

            foreach (Control child in _navigationPanel.Controls)
            {
                child.ForeColor = fg;

                if (child is TextBox tb)
                {
                    tb.BackColor = useDark ? Color.FromArgb(40, 40, 40) : SystemColors.Window;
                    tb.ForeColor = fg;
                    tb.BorderStyle = BorderStyle.FixedSingle;
                }
                else if (child is ComboBox cb)
                {
                    cb.BackColor = useDark ? Color.FromArgb(40, 40, 40) : SystemColors.Window;
                    cb.ForeColor = fg;
                }
                else if (child is Button btn)
                {
                    // Every button is reset to the standard style here, including the auto-move
                    // and cancel buttons, so the two appearance calls below must run afterward to
                    // restore their flat, colored look.
                    btn.FlatStyle = FlatStyle.Standard;
                    btn.ForeColor = fg;
                    btn.BackColor = useDark ? Color.FromArgb(60, 60, 60) : SystemColors.Control;
                }
            }

            // Style changes can alter sizes, so metrics are recomputed before the two icon buttons
            // are repainted.
            UpdateNavigationPanelMetrics();
            UpdateCancelSnipButtonAppearance();
            UpdateAutoMoveButtonAppearance();
            Invalidate();
        }

        // ===== INITIALISE CONTROL =====
        private void CreateNavigationPanel()
        {
            // create tooltip component
            _toolTip = new ToolTip
            {
                AutomaticDelay = 200,
                ReshowDelay = 100,
                InitialDelay = PageNavRepeatInitialMs,
                AutoPopDelay = 8000,
                ShowAlways = true
            };

            // One timer serves both directions; each tick reads _pageNavRepeatSign to decide which
            // event to raise.
            _pageNavRepeatTimer = new Timer();
            _pageNavRepeatTimer.Tick += PageNavRepeatTimer_Tick;

            // _txtSearch does not exist yet, so this size comes from the font-based fallback. The
            // panel height in the initializer below also sees a null _navigationPanel, because the
            // field is assigned only after its initializer finishes, so it uses padding 10 and no
            // children. Both are recomputed at the end of this method.
            var iconButtonSize = GetNavigationIconButtonSize();

            // ===== PANEL =====
            _navigationPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = false,
                Height = GetNavigationPanelHeight(iconButtonSize),
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Padding = new Padding(5, 5, 5, 5),
                Margin = new Padding(0),
                BackColor = SystemColors.ControlLight
            };

            // ===== DOCUMENT LABEL =====
            _lblDocument = new Label
            {
                AutoSize = true,
                Padding = new Padding(0, 8, 3, 0),
                Text = "Document:"
            };

            // ===== DOCUMENT DROPDOWN =====
            _comboDocuments = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 220,
                Height = 23,
                Enabled = false,
                Visible = false,
                DisplayMember = "DisplayName"
            };
            // User selections reach this handler through the picker menu setting SelectedIndex,
            // since the combo itself is hidden.
            _comboDocuments.SelectedIndexChanged += ComboDocuments_SelectedIndexChanged;

            // Items are rebuilt on every opening; the image margin is off because items show only
            // text and a check mark.
            _documentPickerMenu = new ContextMenuStrip
            {
                ShowImageMargin = false,
                AutoClose = true
            };

            // ===== DOCUMENT PICKER (COMPACT MODE) =====
            _btnDocumentPicker = new Button
            {
                Text = "Select document v",
                Width = 220,
                Height = 30,
                Margin = new Padding(0, 2, 0, 0),
                Visible = true,
                Enabled = false
            };
            _btnDocumentPicker.Click += BtnDocumentPicker_Click;

            _btnAddDocument = new Button
            {
                Text = "Add document",
                Width = 130,
                Height = 30,
                Margin = new Padding(6, 2, 0, 0),
                Visible = false,
                Enabled = true
            };
            _btnAddDocument.Click += (s, e) => AddDocumentRequested?.Invoke(this, EventArgs.Empty);

            // ===== PAGE NAV HOST =====
            _pageNavHost = new Panel
            {
                Width = 63,
                Height = 30,
                Margin = new Padding(10, 2, 0, 0)
            };

            _btnPrevPage = new Button
            {
                Text = "<",
                Width = 30,
                Height = 30,
                Margin = Padding.Empty,
                Enabled = false
            };
            // MouseDown steps at once and starts the repeat timer, MouseUp stops it, and Click
            // steps only when no mouse press preceded it.
            WirePageNavRepeatButton(_btnPrevPage, isNext: false);

            _btnNextPage = new Button
            {
                Text = ">",
                Width = 30,
                Height = 30,
                Margin = Padding.Empty,
                Enabled = false
            };
            WirePageNavRepeatButton(_btnNextPage, isNext: true);

            _pageNavHost.Controls.Add(_btnPrevPage);
            _pageNavHost.Controls.Add(_btnNextPage);
            // Positions both buttons inside the host according to the current vertical or
            // horizontal mode.
            LayoutPageNavButtons();

            // ===== PAGE TITLE =====
            _lblPageTitle = new Label
            {
                AutoSize = true,
                Padding = new Padding(6, 8, 3, 0),
                Margin = new Padding(6, 0, 0, 0),
                Text = "Page"
            };

            // ===== PAGE NUMBER BOX =====
            _txtPageNumber = new TextBox
            {
                Width = 32,
                Height = 25,
                Margin = new Padding(3, 5, 0, 0),
                Enabled = false
            };
            // Enter submits the typed page and Escape restores the shown page.
            _txtPageNumber.KeyDown += TxtPageNumber_KeyDown;
            // Leaving the box commits whatever was typed, so a page number takes effect when focus
            // moves away even without Enter.
            _txtPageNumber.Leave += (s, e) => SubmitPageInput();

            // ===== PAGE STATUS =====
            _lblPageStatus = new Label
            {
                AutoSize = true,
                Padding = new Padding(6, 8, 3, 0),
                Margin = new Padding(0, 0, 0, 0),
                Text = "/ 0"
            };

            // ===== SEARCH LABEL =====
            var lblSearch = new Label
            {
                AutoSize = true,
                Padding = new Padding(8, 8, 3, 0),
                Text = "Search:"
            };

            // ===== SEARCH TEXTBOX =====
            _txtSearch = new TextBox
            {
                Width = 160,
                Height = 35,
                Margin = new Padding(0, 2, 0, 0),
                Enabled = false
            };
            _txtSearch.TextChanged += (s, e) =>
            {
                // SetSearchEnabled writes a placeholder while the box is disabled; this check
                // keeps that write from reaching subscribers as a search.
                if (_txtSearch.Enabled)
                    SearchTextChanged?.Invoke(this, new SearchTextChangedEventArgs(_txtSearch.Text));
            };
            _txtSearch.KeyDown += TxtSearch_KeyDown;

            // ===== LOADING SPINNER =====
            _loadingSpinner = new ProgressBar
            {
                Style = ProgressBarStyle.Marquee,
                MarqueeAnimationSpeed = 30,
                Width = 70,
                Height = 12,
                Margin = new Padding(4, 10, 0, 0),
                Visible = false
            };

            // ===== SEARCH RESULTS LABEL =====
            _lblSearchResults = new Label
            {
                AutoSize = true,
                Padding = new Padding(6, 8, 3, 0),
                Margin = new Padding(6, 0, 0, 0),
                Text = "",
                ForeColor = Color.DarkBlue
            };

            // Its text is a single icon glyph from a symbol font sized by
            // ImageOcrButtonIconFontSize; the button starts hidden until the host shows it.
            _btnRunImageOcr = new Button
            {
                AutoSize = false,
                Size = iconButtonSize,
                MinimumSize = iconButtonSize,
                Margin = new Padding(8, 2, 0, 0),
                Visible = false,
                Text = "\uEDE4",
                Font = new Font("Segoe MDL2 Assets", ImageOcrButtonIconFontSize, FontStyle.Regular),
                TextAlign = ContentAlignment.MiddleCenter,
                UseCompatibleTextRendering = false,
                UseVisualStyleBackColor = false,
                TabStop = false
            };
            _btnRunImageOcr.Click += (s, e) => RunImageOcrRequested?.Invoke(this, EventArgs.Empty);
            _toolTip.SetToolTip(_btnRunImageOcr, "Process images for search");

            _btnAutoMoveAfterSnip = new Button
            {
                AutoSize = false,
                Size = iconButtonSize,
                MinimumSize = iconButtonSize,
                Margin = new Padding(6, 2, 0, 0),
                TextAlign = ContentAlignment.MiddleCenter,
                FlatStyle = FlatStyle.Flat,
                UseVisualStyleBackColor = false,
                TabStop = false
            };
            // Each click advances the direction and raises SnipAutoMoveDirectionChanged.
            _btnAutoMoveAfterSnip.Click += (s, e) => CycleSnipAutoMoveDirection();

            // Starts disabled; SetCancelSnipEnabled turns it on and recolors it.
            _btnCancelSnip = new Button
            {
                AutoSize = false,
                Size = iconButtonSize,
                MinimumSize = iconButtonSize,
                Margin = new Padding(6, 2, 0, 0),
                Enabled = false,
                Text = "X",
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter,
                FlatStyle = FlatStyle.Flat,
                UseVisualStyleBackColor = false,
                TabStop = false
            };
            _btnCancelSnip.Click += (s, e) => CancelSnipRequested?.Invoke(this, EventArgs.Empty);
            _toolTip.SetToolTip(_btnCancelSnip, "Cancel snip");

            // ===== ADD CONTROLS =====
            _navigationPanel.Controls.Add(_lblDocument);
            // Add order is the left-to-right order in the flow panel; the insert-after methods
            // find their anchors by index in this collection.
            _navigationPanel.Controls.Add(_comboDocuments);
            _navigationPanel.Controls.Add(_btnAddDocument);
            _navigationPanel.Controls.Add(_btnDocumentPicker);
            _navigationPanel.Controls.Add(_pageNavHost);
            _navigationPanel.Controls.Add(_lblPageTitle);
            _navigationPanel.Controls.Add(_txtPageNumber);
            _navigationPanel.Controls.Add(_lblPageStatus);
            _navigationPanel.Controls.Add(lblSearch);
            _navigationPanel.Controls.Add(_txtSearch);
            _navigationPanel.Controls.Add(_btnRunImageOcr);
            _navigationPanel.Controls.Add(_btnAutoMoveAfterSnip);
            _navigationPanel.Controls.Add(_btnCancelSnip);
            _navigationPanel.Controls.Add(_loadingSpinner);
            _navigationPanel.Controls.Add(_lblSearchResults);

            this.Controls.Add(_navigationPanel);
            // Recomputed now that _txtSearch exists, so the icon buttons and the strip height
            // follow the search box instead of the font fallback.
            UpdateNavigationPanelMetrics();
            UpdateAutoMoveButtonAppearance();
            UpdateCancelSnipButtonAppearance();
        }

        /// <summary>
        /// Icon buttons are square and at least 28 px. When a search box exists, the side is its
        /// height minus 4: a 35 px box gives 31, and a 23 px box gives 28. Before the box exists,
        /// the side is the measured height of one character plus 10, also at least 28.
        /// </summary>
        private Size GetNavigationIconButtonSize()
        {
            if (_txtSearch != null && _txtSearch.Height > 0)
            {
                var matchedHeight = Math.Max(1, _txtSearch.Height);
                var square = Math.Max(28, matchedHeight - 4);
                return new Size(square, square);
            }

            // Falls back to the system message box font if this control has no font.
            var font = this.Font ?? SystemFonts.MessageBoxFont;
            var glyphHeight = TextRenderer.MeasureText(
                "X",
                font,
                Size.Empty,
                TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Height;
            var fallback = Math.Max(28, glyphHeight + 10);
            return new Size(fallback, fallback);
        }

        /// <summary>
        /// Takes the tallest of a base (30, or 36 in vertical page mode), the icon size, the search
        /// box, and each visible child plus its vertical margin. It then adds the panel padding and
        /// 2, with a floor of 44 (46 in vertical mode). Example in horizontal mode: 30 px children
        /// with 2 px top margins give 32, and 32 + 10 + 2 = 44. In vertical mode the 36 px host
        /// gives 36 + 10 + 2 = 48.
        /// </summary>
        private int GetNavigationPanelHeight(Size iconButtonSize)
        {
            var searchHeight = _verticalPageNavMode ? 36 : 30;
            var textBoxHeight = _txtSearch?.Height ?? 0;
            var height = Math.Max(
                Math.Max(searchHeight, iconButtonSize.Height),
                textBoxHeight);

            if (_navigationPanel != null)
            {
                foreach (Control child in _navigationPanel.Controls)
                {
                    // Hidden controls, such as the combo box or a hidden OCR button, take no space
                    // and do not raise the height.
                    if (!child.Visible)
                        continue;

                    height = Math.Max(height, child.Height + child.Margin.Vertical);
                }
            }

            // 10 matches the default padding of 5 per side used before the panel exists.
            var verticalPadding = _navigationPanel?.Padding.Vertical ?? 10;
            return Math.Max(_verticalPageNavMode ? 46 : 44, height + verticalPadding + 2);
        }

        /// <summary>
        /// Centers an icon button against the search box by offsetting the box's top margin by half
        /// the height difference, never below 0. Example: a 35 px box with margin 2 and a 31 px
        /// icon gives 2 + 2 = 4; a 23 px box with a 28 px icon gives 2 + (-2) = 0.
        /// </summary>
        private int GetNavigationIconButtonTopMargin(Size iconButtonSize)
        {
            var controlHeight = _txtSearch?.Height ?? iconButtonSize.Height;
            var baseMargin = _txtSearch?.Margin.Top ?? 2;
            return Math.Max(0, baseMargin + ((controlHeight - iconButtonSize.Height) / 2));
        }

        /// <summary>
        /// Pins size, minimum and maximum to the same square so layout cannot stretch the button,
        /// keeps its side and bottom margins, and replaces only the top margin.
        /// </summary>
        private void ApplyNavigationIconButtonMetrics(Button button)
        {
            if (button == null)
                return;

            var iconButtonSize = GetNavigationIconButtonSize();
            button.AutoSize = false;
            button.Size = iconButtonSize;
            button.MinimumSize = iconButtonSize;
            button.MaximumSize = iconButtonSize;
            button.Padding = Padding.Empty;
            button.Margin = new Padding(
                button.Margin.Left,
                GetNavigationIconButtonTopMargin(iconButtonSize),
                button.Margin.Right,
                button.Margin.Bottom);
            button.TextAlign = ContentAlignment.MiddleCenter;
        }

        /// <summary>
        /// Icon sizes are reapplied first because the strip height depends on the visible
        /// children's heights. Both the inner panel and this control get the computed height, and
        /// MinimumSize keeps this control from being sized shorter.
        /// </summary>
        private void UpdateNavigationPanelMetrics()
        {
            var iconButtonSize = GetNavigationIconButtonSize();
            ApplyNavigationIconButtonMetrics(_btnRunImageOcr);
            ApplyNavigationIconButtonMetrics(_btnAutoMoveAfterSnip);
            ApplyNavigationIconButtonMetrics(_btnCancelSnip);

            var panelHeight = GetNavigationPanelHeight(iconButtonSize);
            if (_navigationPanel != null)
            {
                _navigationPanel.Height = panelHeight;
            }

            MinimumSize = new Size(0, panelHeight);
            Height = panelHeight;
        }

        private void WirePageNavRepeatButton(Button btn, bool isNext)
        {
            btn.MouseDown += (s, e) => PageNavButton_MouseDown(s, e, isNext);
            btn.MouseUp += PageNavButton_MouseUp;
            btn.Click += (s, e) => PageNavButton_Click(s, e, isNext);
        }

        /// <summary>
        /// A new font changes the fallback icon size and can change the search box height, so all
        /// metrics are redone.
        /// </summary>
        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            UpdateNavigationPanelMetrics();
        }

        /// <summary>
        /// Only left presses on enabled buttons start a hold. The first step fires on the press
        /// itself, so a quick click moves exactly one page, and the suppression flag absorbs the
        /// Click that follows the release.
        /// </summary>
        private void PageNavButton_MouseDown(object sender, MouseEventArgs e, bool isNext)
        {
            if (e.Button != MouseButtons.Left)
                return;
            if (!(sender is Button btn) || !btn.Enabled)
                return;

            _suppressPageNavClickFromMouse = true;
            _pageNavCapturingButton = btn;
            // Capture keeps MouseUp coming to this button even if the pointer leaves it, so the
            // repeat stops on release.
            btn.Capture = true;

            if (isNext)
                PageNext?.Invoke(this, EventArgs.Empty);
            else
                PagePrevious?.Invoke(this, EventArgs.Empty);

            StartPageNavRepeat(isNext ? 1 : -1);
        }

        private void PageNavButton_MouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left)
                return;
            StopPageNavRepeat();
        }

        /// <summary>
        /// A Click after a mouse press only clears the flag, since the press already stepped; a
        /// Click with no flag set raises the step here.
        /// </summary>
        private void PageNavButton_Click(object sender, EventArgs e, bool isNext)
        {
            if (_suppressPageNavClickFromMouse)
            {
                _suppressPageNavClickFromMouse = false;
                return;
            }

            if (isNext)
                PageNext?.Invoke(this, EventArgs.Empty);
            else
                PagePrevious?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Restarts the timer at the long interval even if it was already running, so every new
        /// press waits 400 ms before repeating.
        /// </summary>
        private void StartPageNavRepeat(int sign)
        {
            _pageNavRepeatSign = sign;
            if (_pageNavRepeatTimer == null)
                return;
            _pageNavRepeatTimer.Interval = PageNavRepeatInitialMs;
            _pageNavRepeatTimer.Stop();
            _pageNavRepeatTimer.Start();
        }

        /// <summary>
        /// Clears the direction, stops the timer and releases capture. Errors while releasing
        /// capture are swallowed, so the capturing reference is always cleared.
        /// </summary>
        private void StopPageNavRepeat()
        {
            _pageNavRepeatSign = 0;
            _pageNavRepeatTimer?.Stop();
            if (_pageNavCapturingButton != null)
            {
                try
                {
                    _pageNavCapturingButton.Capture = false;
                }
                catch
                {
                    // ignore capture release issues
                }

                _pageNavCapturingButton = null;
            }
        }

        /// <summary>
        /// Each tick raises one step while the matching button is enabled. The host disables
        /// previous or next at the first or last page through UpdatePageStatus, which ends the hold
        /// there. After the first tick the interval drops to 50 ms, so a one-second hold steps on
        /// the press, at 400 ms, and then about twelve more times.
        /// </summary>
        private void PageNavRepeatTimer_Tick(object sender, EventArgs e)
        {
            if (_pageNavRepeatSign < 0)
            {
                if (_btnPrevPage == null || !_btnPrevPage.Enabled)
                {
                    StopPageNavRepeat();
                    return;
                }

                PagePrevious?.Invoke(this, EventArgs.Empty);
            }
            else if (_pageNavRepeatSign > 0)
            {
                if (_btnNextPage == null || !_btnNextPage.Enabled)
                {
                    StopPageNavRepeat();
                    return;
                }

                PageNext?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                // A tick with no direction means the hold has ended, so the timer stops without
                // raising anything.
                _pageNavRepeatTimer?.Stop();
                return;
            }

            if (_pageNavRepeatTimer != null && _pageNavRepeatTimer.Interval != PageNavRepeatFastMs)
                _pageNavRepeatTimer.Interval = PageNavRepeatFastMs;
        }

        /// <summary>
        /// Works as a toggle: a click while the menu is open closes it. Otherwise the menu is
        /// rebuilt from the combo so it shows the current list and check mark, and nothing opens
        /// for an empty list.
        /// </summary>
        private void BtnDocumentPicker_Click(object sender, EventArgs e)
        {
            if (_documentPickerMenu == null || _btnDocumentPicker == null || !_btnDocumentPicker.Enabled)
                return;

            if (_documentPickerMenu.Visible)
            {
                _documentPickerMenu.Close();
                return;
            }

            RebuildDocumentPickerMenu();
            if (_documentPickerMenu.Items.Count == 0)
                return;

            try
            {
                // Caps the menu at two thirds of the working area of the button's screen, at least
                // 120 px, so long lists scroll; a 1040 px working area gives 693. Width 0 leaves
                // the width unconstrained, and any failure removes the cap.
                var screen = Screen.FromControl(_btnDocumentPicker);
                var maxDropdownHeight = Math.Max(120, (screen.WorkingArea.Height * 2) / 3);
                _documentPickerMenu.MaximumSize = new Size(0, maxDropdownHeight);
            }
            catch
            {
                _documentPickerMenu.MaximumSize = Size.Empty;
            }

            // Opens directly under the button with the left edges aligned.
            _documentPickerMenu.Show(_btnDocumentPicker, new Point(0, _btnDocumentPicker.Height), ToolStripDropDownDirection.BelowRight);
        }

        /// <summary>
        /// Builds one menu item per combo item, checked for the current selection and labeled with
        /// the combo's display text, or "Document N" (1-based) when that text is blank. The menu is
        /// at least as wide as the wider of the picker button and 180 px, and grows to the widest
        /// label plus 40.
        /// </summary>
        private void RebuildDocumentPickerMenu()
        {
            if (_documentPickerMenu == null || _comboDocuments == null)
                return;

            _documentPickerMenu.Items.Clear();
            var selected = _comboDocuments.SelectedIndex;
            var widestItem = Math.Max(_btnDocumentPicker?.Width ?? 220, 180);

            for (int i = 0; i < _comboDocuments.Items.Count; i++)
            {
                // A for-loop variable is shared across iterations, so each click handler captures
                // this per-iteration copy instead.
                var itemIndex = i;
                var item = _comboDocuments.Items[i];
                var text = _comboDocuments.GetItemText(item);
                var menuItem = new ToolStripMenuItem(string.IsNullOrWhiteSpace(text)
                    ? $"Document {i + 1}"
                    : text)
                {
                    Checked = i == selected
                };
                menuItem.Click += (s, e) =>
                {
                    // Setting the combo's index routes the choice through
                    // ComboDocuments_SelectedIndexChanged, which saves the old page and raises
                    // DocumentChanged; picking the item already selected does nothing.
                    if (_comboDocuments.SelectedIndex != itemIndex)
                        _comboDocuments.SelectedIndex = itemIndex;
                };

                _documentPickerMenu.Items.Add(menuItem);
                widestItem = Math.Max(widestItem, TextRenderer.MeasureText(menuItem.Text, menuItem.Font).Width + 40);
            }

            _documentPickerMenu.MinimumSize = new Size(widestItem, 0);
        }

        /// <summary>
        /// Shows the selected document's name with a trailing " v" as a dropdown cue, or "Select
        /// document v" when nothing valid is selected; blank names become "Document N".
        /// </summary>
        private void UpdateDocumentPickerButtonText()
        {
            if (_btnDocumentPicker == null || _comboDocuments == null)
                return;

            var selected = _comboDocuments.SelectedIndex;
            if (selected < 0 || selected >= _comboDocuments.Items.Count)
            {
                _btnDocumentPicker.Text = "Select document v";
                return;
            }

            var name = _comboDocuments.GetItemText(_comboDocuments.Items[selected]);
            var label = string.IsNullOrWhiteSpace(name) ? $"Document {selected + 1}" : name;
            _btnDocumentPicker.Text = label + " v";
        }

        /// <summary>
        /// Handles a user-driven switch. The previous document's page is saved under its key before
        /// _lastSelectedDocumentIndex is overwritten. DocumentChanged is then raised, and afterward
        /// the new document's stored page (1 if none) becomes _currentPage and the page box text.
        /// </summary>
        private void ComboDocuments_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_suppressDocumentSelection)
                return;

            int idx = _comboDocuments.SelectedIndex;

            // Index -1 arises when the list is cleared; only the button label needs refreshing.
            if (idx < 0 || idx >= _comboDocuments.Items.Count)
            {
                UpdateDocumentPickerButtonText();
                return;
            }

            StoreCurrentPageForDocument(_lastSelectedDocumentIndex);
            _lastSelectedDocumentIndex = idx;

            // Handlers run while _currentPage still holds the old document's page; the stored page
            // is loaded only after they return.
            DocumentChanged?.Invoke(this, new DocumentChangedEventArgs(idx));

            int page = GetStoredPage(idx);
            _currentPage = page;

            if (_txtPageNumber != null)
                _txtPageNumber.Text = page.ToString();

            UpdateDocumentPickerButtonText();
        }

        // ===== UPDATE DOCUMENTS =====
        public void UpdateDocuments(IEnumerable<DocumentEntry> documents, int selectedIndex)
        {
            if (_comboDocuments == null)
                return;

            // Replaces the list without raising DocumentChanged. The flag makes the handler ignore
            // both the Clear and the selection set below, so no page is saved or restored for this
            // change, and _currentPage and the page box keep their values.
            _suppressDocumentSelection = true;

            _comboDocuments.Items.Clear();

            // A null sequence is treated as an empty list.
            var list = documents?.ToList() ?? new List<DocumentEntry>();

            foreach (var d in list)
                _comboDocuments.Items.Add(d);

            // ===== CLEAN REBUILD (NO STALE KEYS) =====
            var rebuilt = new Dictionary<string, int>();

            // The page dictionary is rebuilt to hold only keys of documents still listed. Known
            // keys keep their page and new ones start at 1, documents with no key are skipped, and
            // documents sharing a key share one entry.
            foreach (var doc in list)
            {
                string key = GetDocumentKey(doc);
                if (string.IsNullOrEmpty(key)) continue;

                if (_documentLastPage.TryGetValue(key, out int lastPage))
                    rebuilt[key] = lastPage;
                else
                    rebuilt[key] = 1;
            }

            _documentLastPage = rebuilt;

            // An out-of-range selectedIndex still selects the first item below but records -1
            // here, so the next switch saves no page for that item. Example: selectedIndex 5 with
            // 3 documents selects item 0 and leaves this at -1.
            _lastSelectedDocumentIndex = (selectedIndex >= 0 && selectedIndex < list.Count)
                ? selectedIndex
                : -1;

            if (list.Count > 0)
            {
                if (selectedIndex >= 0 && selectedIndex < list.Count)
                    _comboDocuments.SelectedIndex = selectedIndex;
                else if (list.Count > 0)
                    _comboDocuments.SelectedIndex = 0;
            }
            else
            {
                _comboDocuments.SelectedIndex = -1;
            }

            // Both choosers are enabled only when there is something to choose.
            _comboDocuments.Enabled = list.Count > 0;
            if (_btnDocumentPicker != null)
                _btnDocumentPicker.Enabled = list.Count > 0;

            // Widths, menu and label are refreshed while still suppressed, and the flag is cleared
            // last.
            AdjustComboDropDownWidth();
            RebuildDocumentPickerMenu();
            UpdateDocumentPickerButtonText();
            _suppressDocumentSelection = false;
        }

        // ===== SET DOCUMENT =====
        public void SetSelectedDocument(int index)
        {
            if (_comboDocuments == null)
                return;

            // Clamps the index into range: with 3 items, 7 becomes 2 and -4 becomes 0, and with no
            // items the index is -1. The change is made under suppression, so no DocumentChanged
            // is raised and no page is saved or restored. The index is then recorded as the
            // document whose page the next switch saves.
            var targetIndex = index;
            if (_comboDocuments.Items.Count == 0)
            {
                targetIndex = -1;
            }
            else if (targetIndex < 0 || targetIndex >= _comboDocuments.Items.Count)
            {
                targetIndex = Math.Max(0, Math.Min(targetIndex, _comboDocuments.Items.Count - 1));
            }

            if (_comboDocuments.SelectedIndex != targetIndex)
            {
                _suppressDocumentSelection = true;
                _comboDocuments.SelectedIndex = targetIndex;
                _suppressDocumentSelection = false;
            }

            _lastSelectedDocumentIndex = targetIndex;

            UpdateDocumentPickerButtonText();
        }

        /// <summary>
        /// Returns the panel to its no-document state. The list, page memory, search text and page
        /// box are emptied and the inputs disabled, and the page counters drop to 0, so typed page
        /// input is ignored until UpdatePageStatus reports pages again.
        /// </summary>
        public void ClearDocuments()
        {
            if (_comboDocuments != null)
            {
                _suppressDocumentSelection = true;
                // Selection is cleared before the items, under suppression, so no switch is
                // processed for a list being torn down.
                _comboDocuments.SelectedIndex = -1;
                _comboDocuments.Items.Clear();
                _comboDocuments.Enabled = false;
                _suppressDocumentSelection = false;
            }

            _documentLastPage.Clear();
            _lastSelectedDocumentIndex = -1;
            UpdateDocumentPickerButtonText();
            RebuildDocumentPickerMenu();

            if (_txtSearch != null)
            {
                // Text is cleared before the box is disabled, so the TextChanged guard still lets
                // subscribers see the empty search.
                _txtSearch.Text = string.Empty;
                _txtSearch.Enabled = false;
            }

            if (_txtPageNumber != null)
            {
                _txtPageNumber.Text = string.Empty;
                _txtPageNumber.Enabled = false;
            }

            if (_lblSearchResults != null)
                _lblSearchResults.Text = string.Empty;

            _currentPage = 0;
            _currentTotalPages = 0;
        }

        /// <summary>
        /// Button states use the raw currentPage, while the stored page is clamped into
        /// 1..totalPages. Example: page 12 of 10 enables previous, disables next and stores 10;
        /// page 1 of 10 disables previous; totalPages 0 disables both, empties the page box and
        /// shows "/ 0".
        /// </summary>
        public void UpdatePageStatus(int currentPage, int totalPages)
        {
            var hasDocument = totalPages > 0;

            if (_btnPrevPage != null)
                _btnPrevPage.Enabled = hasDocument && currentPage > 1;

            if (_btnNextPage != null)
                _btnNextPage.Enabled = hasDocument && currentPage < totalPages;

            _currentTotalPages = Math.Max(0, totalPages);
            if (hasDocument)
            {
                _currentPage = Math.Min(Math.Max(currentPage, 1), _currentTotalPages);
            }
            else
            {
                _currentPage = 0;
            }

            if (_txtPageNumber != null)
            {
                _txtPageNumber.Enabled = hasDocument;
                if (hasDocument)
                {
                    _txtPageNumber.Text = _currentPage.ToString();
                }
                else
                {
                    _txtPageNumber.Text = string.Empty;
                }
            }

            if (_lblPageStatus != null)
                _lblPageStatus.Text = hasDocument ? $"/ {_currentTotalPages}" : "/ 0";

            // STORE LAST PAGE
            int selected = _comboDocuments?.SelectedIndex ?? -1;
            if (selected >= 0 && hasDocument)
                StoreCurrentPageForDocument(selected);
        }

        /// <summary>
        /// Disabling writes a placeholder, and because Enabled is set first, the TextChanged guard
        /// keeps it from reaching subscribers. Enabling sets Enabled first and then removes the
        /// placeholder (compared without regard to case), so subscribers receive one empty search
        /// text; any other text is left as it is.
        /// </summary>
        public void SetSearchEnabled(bool enabled)
        {
            if (_txtSearch != null)
            {
                _txtSearch.Enabled = enabled;
                if (!enabled)
                {
                    _txtSearch.Text = "Initializing document";
                }
                else if (string.Equals(_txtSearch.Text, "Initializing document", StringComparison.OrdinalIgnoreCase))
                {
                    _txtSearch.Text = string.Empty;
                }
            }
        }

        /// <summary>
        /// Formats the result label, posting itself to the UI thread when called from another
        /// thread. A scan counts as in progress when both scan counts are given, the total is
        /// positive and loaded is below it. Examples: 0 results with 3 of 10 pages loaded show
        /// "Searching pages 3/10"; 4 results at index 1 show "2 / 4 — pages 3/10". Once the scan
        /// ends, 0 results show "No results" and 4 at index 1 show "2 / 4". A currentIndex outside
        /// the results displays as 1.
        /// </summary>
        public void UpdateSearchResults(
            int resultCount,
            int currentIndex,
            string searchText,
            int? scanLoadedPages = null,
            int? scanTotalPages = null)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => UpdateSearchResults(
                    resultCount,
                    currentIndex,
                    searchText,
                    scanLoadedPages,
                    scanTotalPages)));
                return;
            }

            if (_lblSearchResults == null)
                return;

            // Blank search text clears the label and skips the rest.
            if (string.IsNullOrWhiteSpace(searchText))
            {
                _lblSearchResults.Text = "";
                return;
            }

            var scanning = scanLoadedPages.HasValue && scanTotalPages.HasValue
                && scanTotalPages.Value > 0 && scanLoadedPages.Value < scanTotalPages.Value;

            if (scanning && resultCount == 0)
            {
                _lblSearchResults.Text =
                    $"Searching pages {scanLoadedPages.Value}/{scanTotalPages.Value}";
                _lblSearchResults.ForeColor = Color.DimGray;
                return;
            }

            if (scanning && resultCount > 0)
            {
                var displayIndex = currentIndex >= 0 && currentIndex < resultCount
                    ? currentIndex + 1
                    : 1;
                _lblSearchResults.Text =
                    $"{displayIndex} / {resultCount} — pages {scanLoadedPages.Value}/{scanTotalPages.Value}";
                _lblSearchResults.ForeColor = Color.DarkGreen;
                return;
            }

            if (resultCount == 0)
            {
                _lblSearchResults.Text = "No results";
                _lblSearchResults.ForeColor = Color.DarkRed;
                return;
            }

            var displayIdx = currentIndex >= 0 && currentIndex < resultCount ? currentIndex + 1 : 1;
            _lblSearchResults.Text = $"{displayIdx} / {resultCount}";
            _lblSearchResults.ForeColor = Color.DarkGreen;
        }

        /// <summary>
        /// Shows the marquee while loading, and sets its animation speed to 0 when it is hidden.
        /// </summary>
        public void SetImageOcrLoading(bool isLoading, int? processedImages = null, int? totalImages = null)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => SetImageOcrLoading(isLoading, processedImages, totalImages)));
                return;
            }

            if (_loadingSpinner != null)
            {
                _loadingSpinner.Visible = isLoading;
                _loadingSpinner.MarqueeAnimationSpeed = isLoading ? 30 : 0;
            }
        }

        /// <summary>
        /// The button is shown only when the argument is true and the suppression flag is off.
        /// </summary>
        public void SetImageOcrButtonVisible(bool visible)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<bool>(SetImageOcrButtonVisible), visible);
                return;
            }

            if (_btnRunImageOcr != null)
                _btnRunImageOcr.Visible = visible && !_suppressImageOcrButton;
        }

        public void SetImageOcrButtonEnabled(bool enabled)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<bool>(SetImageOcrButtonEnabled), enabled);
                return;
            }

            if (_btnRunImageOcr != null)
                _btnRunImageOcr.Enabled = enabled;
        }

        public SnipAutoMoveDirection AutoMoveDirection => _autoMoveDirection;

        /// <summary>
        /// Reloads the direction from application settings and repaints the button; the change
        /// event fires only when raiseChangedEvent is true.
        /// </summary>
        public void ApplyConfiguredAutoMoveDirection(bool raiseChangedEvent = false)
        {
            ApplyAutoMoveDirection(LoadDefaultAutoMoveDirection(), raiseChangedEvent);
        }

        /// <summary>
        /// Cycles Off, Up, Left, Down, Right and back to Off, and any other value goes to Off. A
        /// click always raises the change event.
        /// </summary>
        private void CycleSnipAutoMoveDirection()
        {
            _autoMoveDirection = _autoMoveDirection switch
            {
                SnipAutoMoveDirection.Off => SnipAutoMoveDirection.Up,
                SnipAutoMoveDirection.Up => SnipAutoMoveDirection.Left,
                SnipAutoMoveDirection.Left => SnipAutoMoveDirection.Down,
                SnipAutoMoveDirection.Down => SnipAutoMoveDirection.Right,
                _ => SnipAutoMoveDirection.Off
            };

            UpdateAutoMoveButtonAppearance();
            SnipAutoMoveDirectionChanged?.Invoke(this, new SnipAutoMoveDirectionChangedEventArgs(_autoMoveDirection));
        }

        private void ApplyAutoMoveDirection(SnipAutoMoveDirection direction, bool raiseChangedEvent)
        {
            _autoMoveDirection = direction;
            UpdateAutoMoveButtonAppearance();

            if (raiseChangedEvent)
                SnipAutoMoveDirectionChanged?.Invoke(this, new SnipAutoMoveDirectionChangedEventArgs(_autoMoveDirection));
        }

        /// <summary>
        /// Reads the configured direction, treating a null setting as "Down", trimming it and
        /// parsing it without regard to case. An unparsable value, or an exception while reading
        /// settings, gives Down. Enum.TryParse also accepts numeric strings, which can yield a
        /// value with no named member; the text and label switches then fall to their default
        /// branch.
        /// </summary>
        private static SnipAutoMoveDirection LoadDefaultAutoMoveDirection()
        {
            try
            {
                var raw = (Settings.Default.DefaultSnipAutoMoveDirection ?? SnipAutoMoveDirection.Down.ToString()).Trim();
                if (Enum.TryParse(raw, ignoreCase: true, out SnipAutoMoveDirection direction))
                    return direction;
            }
            catch
            {
                // fall back to the built-in default below
            }

            return SnipAutoMoveDirection.Down;
        }

        /// <summary>
        /// Recolors after changing Enabled, because the cancel button's colors are chosen from its
        /// Enabled state.
        /// </summary>
        public void SetCancelSnipEnabled(bool enabled)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<bool>(SetCancelSnipEnabled), enabled);
                return;
            }

            if (_btnCancelSnip != null)
            {
                _btnCancelSnip.Enabled = enabled;
                UpdateCancelSnipButtonAppearance();
            }
        }

        public void SetAddDocumentButtonVisible(bool visible)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<bool>(SetAddDocumentButtonVisible), visible);
                return;
            }

            if (_btnAddDocument != null)
                _btnAddDocument.Visible = visible;
        }

        /// <summary>
        /// Padding changes the strip height, so metrics are recomputed afterward.
        /// </summary>
        public void SetContentPadding(Padding padding)
        {
            if (_navigationPanel == null)
                return;

            if (InvokeRequired)
            {
                BeginInvoke(new Action<Padding>(SetContentPadding), padding);
                return;
            }

            _navigationPanel.Padding = padding;
            UpdateNavigationPanelMetrics();
        }

        /// <summary>
        /// Moves the control from any other parent and appends it at the end of the flow, after the
        /// search results label; adding it again does nothing.
        /// </summary>
        public void AddTrailingControl(Control control)
        {
            if (control == null || _navigationPanel == null)
                return;

            if (InvokeRequired)
            {
                BeginInvoke(new Action<Control>(AddTrailingControl), control);
                return;
            }

            if (control.Parent != null && !ReferenceEquals(control.Parent, _navigationPanel))
                control.Parent.Controls.Remove(control);

            if (!_navigationPanel.Controls.Contains(control))
                _navigationPanel.Controls.Add(control);
        }

        /// <summary>
        /// Keeps the group in _controlsAfterDocumentPicker in insertion order, and adding a control
        /// again moves it to the end of the group. Every group member is pulled out of the panel
        /// and re-inserted right after the picker button, so the group stays contiguous however
        /// often this runs.
        /// </summary>
        public void AddControlAfterDocumentPicker(Control control)
        {
            if (control == null || _navigationPanel == null)
                return;

            if (InvokeRequired)
            {
                BeginInvoke(new Action<Control>(AddControlAfterDocumentPicker), control);
                return;
            }

            if (control.Parent != null && !ReferenceEquals(control.Parent, _navigationPanel))
                control.Parent.Controls.Remove(control);

            _controlsAfterDocumentPicker.Remove(control);
            _controlsAfterDocumentPicker.Add(control);

            // Iterates a copy because disposed entries are removed from the list during the loop.
            foreach (var managed in _controlsAfterDocumentPicker.ToList())
            {
                if (managed == null || managed.IsDisposed)
                {
                    _controlsAfterDocumentPicker.Remove(managed);
                    continue;
                }

                if (_navigationPanel.Controls.Contains(managed))
                    _navigationPanel.Controls.Remove(managed);
            }

            // IndexOf gives -1 when the picker button is not in the panel; the group is then
            // appended at the end and the height is not recomputed.
            var anchorIndex = _navigationPanel.Controls.IndexOf(_btnDocumentPicker);
            if (anchorIndex < 0)
            {
                foreach (var managed in _controlsAfterDocumentPicker)
                    _navigationPanel.Controls.Add(managed);
                return;
            }

            // SetChildIndex sets the layout order in the flow panel. Example: with the picker at
            // index 3 and group [A, B], A goes to 4 and B to 5, shifting later controls to the
            // right.
            var insertIndex = anchorIndex + 1;
            foreach (var managed in _controlsAfterDocumentPicker)
            {
                _navigationPanel.Controls.Add(managed);
                _navigationPanel.Controls.SetChildIndex(managed, insertIndex++);
            }

            UpdateNavigationPanelMetrics();
        }

        /// <summary>
        /// Inserts controls immediately after the page status label.
        /// </summary>
        public void AddControlAfterPageScroller(Control control)
        {
            // Same group handling as AddControlAfterDocumentPicker, but with _lblPageStatus as the
            // anchor and a separate list, so the two groups are managed independently.
            if (control == null || _navigationPanel == null)
                return;

            if (InvokeRequired)
            {
                BeginInvoke(new Action<Control>(AddControlAfterPageScroller), control);
                return;
            }

            if (control.Parent != null && !ReferenceEquals(control.Parent, _navigationPanel))
                control.Parent.Controls.Remove(control);

            _controlsAfterPageScroller.Remove(control);
            _controlsAfterPageScroller.Add(control);

            foreach (var managed in _controlsAfterPageScroller.ToList())
            {
                if (managed == null || managed.IsDisposed)
                {
                    _controlsAfterPageScroller.Remove(managed);
                    continue;
                }

                if (_navigationPanel.Controls.Contains(managed))
                    _navigationPanel.Controls.Remove(managed);
            }

            // -1 here means the status label is not in the panel; the group is then appended at
            // the end.
            var anchorIndex = _navigationPanel.Controls.IndexOf(_lblPageStatus);
            if (anchorIndex < 0)
            {
                foreach (var managed in _controlsAfterPageScroller)
                    _navigationPanel.Controls.Add(managed);
                return;
            }

            var insertIndex = anchorIndex + 1;
            foreach (var managed in _controlsAfterPageScroller)
            {
                _navigationPanel.Controls.Add(managed);
                _navigationPanel.Controls.SetChildIndex(managed, insertIndex++);
            }

            UpdateNavigationPanelMetrics();
        }

        /// <summary>
        /// In both modes the combo stays hidden and the picker button is shown; compact mode only
        /// hides the "Document:" label and shows the Add document button.
        /// </summary>
        public void SetCompactDocumentPickerMode(bool enabled)
        {
            _compactDocumentPickerMode = enabled;

            if (_lblDocument != null)
                _lblDocument.Visible = !enabled;

            if (_comboDocuments != null)
                _comboDocuments.Visible = false;

            if (_btnDocumentPicker != null)
                _btnDocumentPicker.Visible = true;

            if (_btnAddDocument != null)
                _btnAddDocument.Visible = enabled;

            UpdateDocumentPickerButtonText();
        }

        /// <summary>
        /// Layout runs before metrics because the host's new size (34x36 or 63x30) feeds the strip
        /// height; the "Page" title is hidden in vertical mode.
        /// </summary>
        public void SetVerticalPageNavMode(bool enabled)
        {
            _verticalPageNavMode = enabled;

            LayoutPageNavButtons();
            UpdateNavigationPanelMetrics();

            if (_lblPageTitle != null)
                _lblPageTitle.Visible = !enabled;
        }

        /// <summary>
        /// Vertical mode stacks two flat 34x17 arrow buttons at y 0 and 19 in a 34x36 host, so a 2
        /// px gap fills it exactly. Horizontal mode places two standard 30x30 buttons at x 0 and 33
        /// in a 63x30 host, since 30 + 3 + 30 = 63.
        /// </summary>
        private void LayoutPageNavButtons()
        {
            if (_pageNavHost == null || _btnPrevPage == null || _btnNextPage == null)
                return;

            if (_verticalPageNavMode)
            {
                _btnPrevPage.Text = "▲";
                _btnNextPage.Text = "▼";
                _btnPrevPage.Font = new Font("Segoe UI Symbol", 8.5f, FontStyle.Regular);
                _btnNextPage.Font = new Font("Segoe UI Symbol", 8.5f, FontStyle.Regular);
                _btnPrevPage.TextAlign = ContentAlignment.MiddleCenter;
                _btnNextPage.TextAlign = ContentAlignment.MiddleCenter;
                _btnPrevPage.FlatStyle = FlatStyle.Flat;
                _btnNextPage.FlatStyle = FlatStyle.Flat;
                _btnPrevPage.FlatAppearance.BorderSize = 0;
                _btnNextPage.FlatAppearance.BorderSize = 0;
                _btnPrevPage.FlatAppearance.MouseOverBackColor = Color.FromArgb(235, 235, 235);
                _btnNextPage.FlatAppearance.MouseOverBackColor = Color.FromArgb(235, 235, 235);
                _btnPrevPage.FlatAppearance.MouseDownBackColor = Color.FromArgb(220, 220, 220);
                _btnNextPage.FlatAppearance.MouseDownBackColor = Color.FromArgb(220, 220, 220);

                _pageNavHost.Width = 34;
                _pageNavHost.Height = 36;
                _pageNavHost.Margin = new Padding(10, 0, 0, 0);

                _btnPrevPage.Size = new Size(34, 17);
                _btnPrevPage.Location = new Point(0, 0);

                _btnNextPage.Size = new Size(34, 17);
                _btnNextPage.Location = new Point(0, 19);
                return;
            }

            _btnPrevPage.Text = "<";
            _btnNextPage.Text = ">";
            // Reverts the text, font, style and border that the vertical branch set.
            _btnPrevPage.Font = Control.DefaultFont;
            _btnNextPage.Font = Control.DefaultFont;
            _btnPrevPage.FlatStyle = FlatStyle.Standard;
            _btnNextPage.FlatStyle = FlatStyle.Standard;
            _btnPrevPage.FlatAppearance.BorderSize = 1;
            _btnNextPage.FlatAppearance.BorderSize = 1;

            _pageNavHost.Width = 63;
            _pageNavHost.Height = 30;
            _pageNavHost.Margin = new Padding(10, 2, 0, 0);

            _btnPrevPage.Size = new Size(30, 30);
            _btnPrevPage.Location = new Point(0, 0);

            _btnNextPage.Size = new Size(30, 30);
            _btnNextPage.Location = new Point(33, 0);
        }

        /// <summary>
        /// Shows or hides the three icon buttons together. The OCR button's visibility here comes
        /// straight from the argument, because only SetImageOcrButtonVisible consults the
        /// suppression flag.
        /// </summary>
        public void SetSearchActionButtonsVisible(bool visible)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<bool>(SetSearchActionButtonsVisible), visible);
                return;
            }

            if (_btnRunImageOcr != null)
                _btnRunImageOcr.Visible = visible;
            if (_btnAutoMoveAfterSnip != null)
                _btnAutoMoveAfterSnip.Visible = visible;
            if (_btnCancelSnip != null)
                _btnCancelSnip.Visible = visible;
        }

        /// <summary>
        /// Suppressing hides the button at once. Lifting the suppression does not show the button
        /// again; that takes a later SetImageOcrButtonVisible(true).
        /// </summary>
        public void SetImageOcrButtonSuppressed(bool suppressed)
        {
            _suppressImageOcrButton = suppressed;
            if (_btnRunImageOcr != null && suppressed)
                _btnRunImageOcr.Visible = false;
        }

        /// <summary>
        /// Any direction other than Off gets the highlight color with dark text and lighter or
        /// darker hover and press shades. Off uses the theme's plain button color, with hover and
        /// press flattened to it. Text, font, size, border and tooltip are refreshed on every call.
        /// </summary>
        private void UpdateAutoMoveButtonAppearance()
        {
            if (_btnAutoMoveAfterSnip == null)
                return;

            var enabledBackColor = ColorTranslator.FromHtml("#93E4C6");
            var disabledBackColor = _useDarkTheme
                ? Color.FromArgb(60, 60, 60)
                : SystemColors.Control;
            var foreColor = _useDarkTheme ? Color.WhiteSmoke : SystemColors.ControlText;
            var borderColor = _useDarkTheme
                ? Color.FromArgb(110, 110, 110)
                : Color.FromArgb(170, 170, 170);

            _btnAutoMoveAfterSnip.FlatStyle = FlatStyle.Flat;
            _btnAutoMoveAfterSnip.FlatAppearance.BorderSize = 1;
            _btnAutoMoveAfterSnip.FlatAppearance.BorderColor = borderColor;
            _btnAutoMoveAfterSnip.Text = GetAutoMoveButtonText(_autoMoveDirection);
            _btnAutoMoveAfterSnip.Font = new Font("Segoe UI Symbol", 12F, FontStyle.Bold);
            ApplyNavigationIconButtonMetrics(_btnAutoMoveAfterSnip);

            if (_autoMoveDirection != SnipAutoMoveDirection.Off)
            {
                _btnAutoMoveAfterSnip.BackColor = enabledBackColor;
                _btnAutoMoveAfterSnip.ForeColor = Color.FromArgb(30, 30, 30);
                _btnAutoMoveAfterSnip.FlatAppearance.MouseOverBackColor = ControlPaint.Light(enabledBackColor);
                _btnAutoMoveAfterSnip.FlatAppearance.MouseDownBackColor = ControlPaint.Dark(enabledBackColor);
            }
            else
            {
                _btnAutoMoveAfterSnip.BackColor = disabledBackColor;
                _btnAutoMoveAfterSnip.ForeColor = foreColor;
                _btnAutoMoveAfterSnip.FlatAppearance.MouseOverBackColor = disabledBackColor;
                _btnAutoMoveAfterSnip.FlatAppearance.MouseDownBackColor = disabledBackColor;
            }

            _toolTip?.SetToolTip(
                _btnAutoMoveAfterSnip,
                "Auto move after snip: " + GetAutoMoveDirectionLabel(_autoMoveDirection));
        }

        /// <summary>
        /// Arrow glyph for each direction; Off and any unnamed value show a circle.
        /// </summary>
        private static string GetAutoMoveButtonText(SnipAutoMoveDirection direction)
            => direction switch
            {
                SnipAutoMoveDirection.Up => "↑",
                SnipAutoMoveDirection.Left => "←",
                SnipAutoMoveDirection.Down => "↓",
                SnipAutoMoveDirection.Right => "→",
                _ => "○"
            };

        private static string GetAutoMoveDirectionLabel(SnipAutoMoveDirection direction)
            => direction switch
            {
                SnipAutoMoveDirection.Up => "Up",
                SnipAutoMoveDirection.Left => "Left",
                SnipAutoMoveDirection.Down => "Down",
                SnipAutoMoveDirection.Right => "Right",
                _ => "Off"
            };

        /// <summary>
        /// Same color scheme as the auto-move button, but chosen by Enabled, so the button is
        /// highlighted only while enabled.
        /// </summary>
        private void UpdateCancelSnipButtonAppearance()
        {
            if (_btnCancelSnip == null)
                return;

            var enabledBackColor = ColorTranslator.FromHtml("#93E4C6");
            var disabledBackColor = _useDarkTheme
                ? Color.FromArgb(60, 60, 60)
                : SystemColors.Control;
            var foreColor = _useDarkTheme ? Color.WhiteSmoke : SystemColors.ControlText;
            var borderColor = _useDarkTheme
                ? Color.FromArgb(110, 110, 110)
                : Color.FromArgb(170, 170, 170);

            _btnCancelSnip.FlatStyle = FlatStyle.Flat;
            _btnCancelSnip.FlatAppearance.BorderSize = 1;
            _btnCancelSnip.FlatAppearance.BorderColor = borderColor;
            _btnCancelSnip.Text = "X";
            _btnCancelSnip.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            ApplyNavigationIconButtonMetrics(_btnCancelSnip);

            if (_btnCancelSnip.Enabled)
            {
                _btnCancelSnip.BackColor = enabledBackColor;
                _btnCancelSnip.ForeColor = Color.FromArgb(30, 30, 30);
                _btnCancelSnip.FlatAppearance.MouseOverBackColor = ControlPaint.Light(enabledBackColor);
                _btnCancelSnip.FlatAppearance.MouseDownBackColor = ControlPaint.Dark(enabledBackColor);
            }
            else
            {
                _btnCancelSnip.BackColor = disabledBackColor;
                _btnCancelSnip.ForeColor = foreColor;
                _btnCancelSnip.FlatAppearance.MouseOverBackColor = disabledBackColor;
                _btnCancelSnip.FlatAppearance.MouseDownBackColor = disabledBackColor;
            }
        }

        /// <summary>
        /// Enter asks for the next match; marking the key handled and suppressing the key press
        /// keeps Enter from reaching the text box.
        /// </summary>
        private void TxtSearch_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                SearchNext?.Invoke(this, EventArgs.Empty);
            }
        }

        private void TxtPageNumber_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                SubmitPageInput();
                return;
            }

            if (e.KeyCode == Keys.Escape)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                // Escape discards the typed text and shows the current page again.
                RestorePageText();
            }
        }

        /// <summary>
        /// Parses the box, clamps the page to 1..total, and raises PageRequested only when the page
        /// differs from the current one. Example with 10 pages at page 4: "25" requests 10, "-3"
        /// requests 1, "4" requests nothing, and "abc" restores "4". The clamped page is written
        /// back and saved for the selected document right away, before the host reports the move.
        /// </summary>
        private void SubmitPageInput()
        {
            if (_txtPageNumber == null || !_txtPageNumber.Enabled)
                return;

            // With no pages known, the typed input is discarded.
            if (_currentTotalPages <= 0)
            {
                _txtPageNumber.Text = string.Empty;
                return;
            }

            if (!int.TryParse(_txtPageNumber.Text, out var requestedPage))
            {
                RestorePageText();
                return;
            }

            requestedPage = Math.Max(1, Math.Min(_currentTotalPages, requestedPage));
            if (requestedPage != _currentPage)
                PageRequested?.Invoke(this, new PageRequestedEventArgs(requestedPage));

            _txtPageNumber.Text = requestedPage.ToString();
            var selected = _comboDocuments?.SelectedIndex ?? -1;
            if (selected >= 0)
                StoreCurrentPageForDocument(selected, requestedPage);
        }

        /// <summary>
        /// Shows the last reported page, at least 1, or empties the box when there are no pages.
        /// </summary>
        private void RestorePageText()
        {
            if (_txtPageNumber == null)
                return;

            if (_currentTotalPages <= 0)
            {
                _txtPageNumber.Text = string.Empty;
                return;
            }

            _txtPageNumber.Text = Math.Max(1, _currentPage).ToString();
        }

        // ===== SUPPORT METHODS =====
        private void AdjustComboDropDownWidth()
        {
            if (_comboDocuments == null || _comboDocuments.Items.Count == 0)
                return;

            // The dropdown is at least the combo width minus 24 (floor 120) and grows to the
            // widest item text plus 8. Example: a 220 px combo gives a 196 px base, and a 300 px
            // item widens the dropdown to 308.
            int baseWidth = Math.Max(_comboDocuments.Width - 24, 120);
            int maxTextWidth = baseWidth;

            using (Graphics g = _comboDocuments.CreateGraphics())
            {
                foreach (var item in _comboDocuments.Items)
                {
                    string text = _comboDocuments.GetItemText(item) ?? string.Empty;
                    int width = (int)g.MeasureString(text, _comboDocuments.Font).Width;
                    maxTextWidth = Math.Max(maxTextWidth, width);
                }
            }

            _comboDocuments.DropDownWidth = Math.Max(baseWidth, maxTextWidth + 8);
        }

        /// <summary>
        /// Returns the page to show for a document index: its stored page if positive, otherwise 1;
        /// negative indexes give 1.
        /// </summary>
        private int GetStoredPage(int selectedIndex)
        {
            if (selectedIndex < 0) return 1;

            var key = GetDocumentKey(selectedIndex);

            if (key != null && _documentLastPage.TryGetValue(key, out int page))
            {
                if (page > 0)
                    return page;
            }

            return 1;
        }

        /// <summary>
        /// Maps an index to its document key, or null when the index is out of range.
        /// </summary>
        private string GetDocumentKey(int selectedIndex)
        {
            if (_comboDocuments == null) return null;
            if (selectedIndex < 0 || selectedIndex >= _comboDocuments.Items.Count) return null;

            return GetDocumentKey(_comboDocuments.Items[selectedIndex]);
        }

        /// <summary>
        /// The key is the original path, else the display name, else the item's ToString. Because
        /// pages are keyed by this string rather than by index, a stored page survives list
        /// rebuilds that reorder documents.
        /// </summary>
        private string GetDocumentKey(object item)
        {
            if (item is DocumentEntry entry)
            {
                if (!string.IsNullOrEmpty(entry.OriginalPath))
                    return entry.OriginalPath;

                if (!string.IsNullOrEmpty(entry.DisplayName))
                    return entry.DisplayName;
            }

            return item?.ToString();
        }

        /// <summary>
        /// Saves pageOverride, or _currentPage when none is given, under the document's key,
        /// raising anything at or below 0 to 1; out-of-range indexes store nothing.
        /// </summary>
        private void StoreCurrentPageForDocument(int selectedIndex, int? pageOverride = null)
        {
            string key = GetDocumentKey(selectedIndex);
            if (key == null) return;

            int page = pageOverride ?? _currentPage;
            if (page <= 0) page = 1;

            _documentLastPage[key] = page;
        }

        /// <summary>
        /// Lets the host record a page without touching any control; a page of 0 or below is stored
        /// as 1.
        /// </summary>
        public void SyncStoredPageForDocument(int selectedIndex, int page)
        {
            if (page <= 0)
                page = 1;

            StoreCurrentPageForDocument(selectedIndex, page);
        }

        // ===== DEFAULT DESIGNER CODE =====
        private void InitializeComponent()
        {
            this.SuspendLayout();

            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;

            this.Name = "DocumentNavigationPanel";
            this.Size = new System.Drawing.Size(800, 40);

            this.ResumeLayout(false);
        }

        /// <summary>
        /// Stops any hold first so capture is released, then unhooks and disposes the timer and
        /// nulls it, so later calls to StopPageNavRepeat skip it. The tooltip and picker menu are
        /// not in the Controls tree, so they are disposed here; base.Dispose handles the child
        /// controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                StopPageNavRepeat();

                if (_pageNavRepeatTimer != null)
                {
                    try
                    {
                        _pageNavRepeatTimer.Tick -= PageNavRepeatTimer_Tick;
                        _pageNavRepeatTimer.Dispose();
                    }
                    catch
                    {
                        // ignore disposal issues during shutdown
                    }

                    _pageNavRepeatTimer = null;
                }

                _toolTip?.Dispose();
                _documentPickerMenu?.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
