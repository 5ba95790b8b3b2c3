/*
 * Builds a help window from hard-coded localized sections: a wrapping row of clickable navigation
 * cards at the top and a scrolling column of cards for the chosen section below. The nav cards are
 * created once in the constructor and only recolored afterwards. The content column is torn down
 * and rebuilt by RenderSection whenever the selection, the theme or the usable width changes. Wrap
 * widths are fixed into label MaximumSize values when each card is built, so a resize has to
 * re-render rather than just re-lay-out. Every card builder reads the palette fields that
 * ApplyTheme fills, so ApplyTheme must run before the first render.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ExcelAddIn1
{
    /// <summary>
    /// Form that owns the palette and selection state and rebuilds its content area on demand;
    /// callers outside the class reach it through the constructor and ApplyTheme.
    /// </summary>
    public sealed class LearnForm : Form
    {
        /// <summary>
        /// Short wrapper so each UI string hands its three translations to the shared localization
        /// helper in one call.
        /// </summary>
        private static string T(string english, string german, string dutch)
        {
            return UiLocalization.T(english, german, dutch);
        }

        /// <summary>
        /// Sections for the current language, built once in the constructor. The nav cards and the
        /// renderer share these same instances, and selection is matched by reference.
        /// </summary>
        private readonly List<LearnSection> _sections;
        /// <summary>
        /// One entry per section, in the same order as _sections, so restyling can reach each
        /// card's inner controls without walking the control tree.
        /// </summary>
        private readonly List<NavCard> _navCards = new List<NavCard>();
        /// <summary>
        /// Panel around the nav flow with scrolling off; SyncFlowWidth sets its height explicitly
        /// to fit however many wrapped rows of cards there are.
        /// </summary>
        private readonly Panel _navHost;
        private readonly FlowLayoutPanel _navTable;
        /// <summary>
        /// Scrolling panel that hosts the content table; its client width drives text wrapping and
        /// decides when to re-render.
        /// </summary>
        private readonly Panel _contentHost;
        /// <summary>
        /// Single-column table with one auto-sized row per card; its contents are disposed and
        /// replaced on every render.
        /// </summary>
        private readonly TableLayoutPanel _contentTable;
        private readonly Label _guidesLabel;
        /// <summary>
        /// Section currently shown. It stays null until the constructor shows the first section,
        /// and for good if the list were empty.
        /// </summary>
        private LearnSection _selectedSection;
        /// <summary>
        /// Whether the derived palette is the dark one. With a custom back color this follows the
        /// color's brightness rather than the caller's flag.
        /// </summary>
        private bool _useDarkPalette;
        /// <summary>
        /// Host width at the last resize-triggered render, starting at zero; compared with the
        /// current width to skip re-renders for small changes.
        /// </summary>
        private int _lastContentLayoutWidth;
        /// <summary>
        /// Palette derived in ApplyTheme from one base color. Card builders copy these values into
        /// controls as they create them, so controls built earlier keep the old colors until they
        /// are re-rendered.
        /// </summary>
        private Color _pageColor;
        private Color _surfaceColor;
        private Color _surfaceAltColor;
        private Color _borderColor;
        private Color _textColor;
        private Color _mutedColor;

        public LearnForm()
        {
            Text = T("Learn", "Hilfe", "Help");
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = SystemFonts.MessageBoxFont;
            // Both sizes come from the primary screen's working area, so the first window fits
            // small displays while staying under fixed caps on large ones.
            MinimumSize = GetResponsiveMinimumSize();
            ClientSize = GetResponsiveClientSize();
            WindowIconHelper.Apply(this);

            // Only a language code of exactly "de" switches the section content to German; any
            // other code gets the English sections.
            _sections = BuildSections(UiLocalization.GetLanguageCode());

            // Outer layout: an auto-sized first row for the heading and nav cards, and a second
            // row that takes all remaining height for the scrolling content.
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Padding = new Padding(16),
                BackColor = Color.Transparent
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            Controls.Add(root);

            // Stacks the heading label over the nav host and shrinks to their combined height,
            // leaving the rest of the window to the content row.
            var topArea = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                ColumnCount = 1,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            topArea.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.Controls.Add(topArea, 0, 0);

            _guidesLabel = new Label
            {
                Text = T("SECTIONS", "BEREICHE", "SECTIES"),
                AutoSize = true,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold, GraphicsUnit.Point),
                Margin = new Padding(2, 0, 0, 8)
            };
            topArea.Controls.Add(_guidesLabel, 0, 0);

            _navHost = new Panel
            {
                Dock = DockStyle.Top,
                AutoScroll = false,
                Margin = new Padding(0, 0, 0, 12)
            };
            // A left-to-right flow with wrapping places cards in rows, and auto-sizing lets its
            // height follow the number of rows.
            _navTable = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            _navHost.Controls.Add(_navTable);
            // Each resize of the nav host recomputes the flow width and then the host height.
            // Narrowing the window therefore wraps cards onto more rows and pushes the content
            // down.
            _navHost.Resize += (s, e) => SyncFlowWidth(_navHost, _navTable, 520);
            topArea.Controls.Add(_navHost, 0, 1);

            // The content area fills the second row and scrolls vertically when the section's
            // cards are taller than the window.
            _contentHost = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true
            };
            // Auto-sizes to the sum of its rows, so the host's scroll range matches the length of
            // the section.
            _contentTable = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            _contentTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            _contentHost.Controls.Add(_contentTable);
            // A resize of the content host always re-syncs widths and may also rebuild the section
            // so that labels wrap to the new width.
            _contentHost.Resize += (s, e) => HandleContentHostResize();
            root.Controls.Add(_contentHost, 0, 1);

            // Nav cards are built once here in section order; later changes only recolor them.
            foreach (var section in _sections)
            {
                var card = CreateNavCard(section);
                _navCards.Add(card);
                _navTable.Controls.Add(card.Root);
            }

            // The palette must exist before the first render because every card reads it. No
            // section is selected yet, so this call only colors the form and nav cards and renders
            // no content.
            ApplyTheme(useDark: false);
            // With an empty section list nothing is selected and the content area stays empty.
            if (_sections.Count > 0)
                ShowSection(_sections[0]);

            // Sizes are rechecked once the window is on screen and real client widths are known,
            // and the content is then rebuilt at that width. Because _lastContentLayoutWidth is
            // still zero, any host width of 24 or more triggers that rebuild.
            Shown += (s, e) =>
            {
                EnsureWindowFitsWorkingArea();
                HandleContentHostResize();
            };
            DialogWindowStateManager.Attach(this);
        }

        /// <summary>
        /// Clamps the minimum size to 720–980 pixels wide and 520–680 high, starting from the
        /// working area less 80. Example: a 1920×1040 area gives 980×680. A 1024×768 area gives
        /// 944×680, because 944 falls inside the width range and 688 is capped at 680.
        /// </summary>
        private static Size GetResponsiveMinimumSize()
        {
            var workingArea = GetSafeWorkingArea();
            return new Size(
                Math.Min(980, Math.Max(720, workingArea.Width - 80)),
                Math.Min(680, Math.Max(520, workingArea.Height - 80)));
        }

        /// <summary>
        /// Applies the same clamping to the starting client size, with ranges 860–1100 by 620–760
        /// and a 120-pixel margin. Example: 1920×1040 gives 1100×760; 1024×768 gives 904×648.
        /// </summary>
        private static Size GetResponsiveClientSize()
        {
            var workingArea = GetSafeWorkingArea();
            return new Size(
                Math.Min(1100, Math.Max(860, workingArea.Width - 120)),
                Math.Min(760, Math.Max(620, workingArea.Height - 120)));
        }

        /// <summary>
        /// Shrinks the window to the working area less 24 pixels each way, never below MinimumSize,
        /// then centers it. Max(0, …) pins the window to the area's top-left when it is still
        /// larger than the area. Example: a 728-high area, a 648 minimum and an 800-high window
        /// give a height of max(648, min(800, 704)) = 704 and a top of (728 − 704) / 2 = 12.
        /// </summary>
        private void EnsureWindowFitsWorkingArea()
        {
            var workingArea = GetSafeWorkingArea();
            Size = new Size(
                Math.Max(MinimumSize.Width, Math.Min(Width, workingArea.Width - 24)),
                Math.Max(MinimumSize.Height, Math.Min(Height, workingArea.Height - 24)));
            Location = new Point(
                workingArea.Left + Math.Max(0, (workingArea.Width - Width) / 2),
                workingArea.Top + Math.Max(0, (workingArea.Height - Height) / 2));
        }

        /// <summary>
        /// Returns the primary screen's working area. If there is no primary screen, or reading it
        /// throws, it returns a fixed 1024×768 rectangle, so the sizing helpers always get a usable
        /// rectangle.
        /// </summary>
        private static Rectangle GetSafeWorkingArea()
        {
            try
            {
                return Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1024, 768);
            }
            catch
            {
                return new Rectangle(0, 0, 1024, 768);
            }
        }

        /// <summary>
        /// Rebuilds the whole palette from one base color and reapplies it. A custom color
        /// overrides the built-in light or dark base. Nav cards are recolored in place, while the
        /// selected section is fully re-rendered because its labels and panels took their colors
        /// when they were created.
        /// </summary>
        public void ApplyTheme(bool useDark, Color? customBackColor = null)
        {
            // The built-in base colors are used only when no custom color is given.
            var baseColor = customBackColor ?? (useDark ? ColorTranslator.FromHtml("#152028") : ColorTranslator.FromHtml("#eaf3ee"));
            // With a custom color the useDark flag is ignored. A color whose HSL brightness is
            // below 0.56 gets the dark palette, including its light text colors.
            _useDarkPalette = customBackColor != null ? baseColor.GetBrightness() < 0.56f : useDark;

            // In the dark palette the page is the base pushed 34 percent toward black, and the
            // surfaces and border are the base pushed 8, 14 and 24 percent toward white. In the
            // light palette the page and alternate surface are the base washed mostly toward
            // white, and the border is the base darkened 14 percent.
            _pageColor = _useDarkPalette ? Blend(baseColor, Color.Black, 0.34) : Blend(baseColor, Color.White, 0.68);
            _surfaceColor = _useDarkPalette ? Blend(baseColor, Color.White, 0.08) : Color.White;
            _surfaceAltColor = _useDarkPalette ? Blend(baseColor, Color.White, 0.14) : Blend(baseColor, Color.White, 0.82);
            _borderColor = _useDarkPalette ? Blend(baseColor, Color.White, 0.24) : Blend(baseColor, Color.Black, 0.14);
            // Text and muted colors are fixed per palette and are not derived from the base color.
            _textColor = _useDarkPalette ? Color.FromArgb(242, 246, 248) : Color.FromArgb(18, 30, 24);
            _mutedColor = _useDarkPalette ? Color.FromArgb(168, 184, 193) : Color.FromArgb(92, 107, 98);

            BackColor = _pageColor;
            _navHost.BackColor = _pageColor;
            _contentHost.BackColor = _pageColor;
            _guidesLabel.ForeColor = _mutedColor;

            // Recolors the cards under the new palette so the selected section's card keeps its
            // highlighted look.
            foreach (var card in _navCards)
                StyleNavCard(card, selected: ReferenceEquals(card.Section, _selectedSection));

            if (_selectedSection != null)
                RenderSection(_selectedSection);
        }

        /// <summary>
        /// Makes a section current: restyles every nav card so only the card for this section is
        /// highlighted, rebuilds the content, and scrolls back to the top. A null section is
        /// ignored and leaves the current selection in place.
        /// </summary>
        private void ShowSection(LearnSection section)
        {
            if (section == null)
                return;

            _selectedSection = section;
            foreach (var card in _navCards)
                StyleNavCard(card, selected: ReferenceEquals(card.Section, section));

            RenderSection(section);
            // The scroll position is reset after rendering; otherwise a new section could open at
            // the previous section's scroll offset.
            _contentHost.AutoScrollPosition = Point.Empty;
        }

        /// <summary>
        /// Replaces every card in the content table with freshly built ones: a header card, an
        /// overview of highlights, then one card per block in order. Layout is suspended during the
        /// rebuild so the table lays out once at the end, and the width is re-synced afterwards.
        /// </summary>
        private void RenderSection(LearnSection section)
        {
            _contentTable.SuspendLayout();
            // The child list is copied first because disposing a control removes it from the
            // collection being walked. Disposing, not just removing, also frees the fonts that
            // each render creates.
            foreach (var oldControl in _contentTable.Controls.Cast<Control>().ToList())
                DisposeControlTree(oldControl);
            _contentTable.Controls.Clear();
            // Row styles are cleared as well, since AddTableRow appends a new auto-size style for
            // every row it adds.
            _contentTable.RowStyles.Clear();

            // The order of these calls is the on-screen order from top to bottom.
            AddTableRow(_contentTable, CreateHeroCard(section));
            AddTableRow(_contentTable, CreateOverviewCard(section));
            foreach (var block in section.Blocks)
                AddTableRow(_contentTable, CreateBlockCard(section, block));

            _contentTable.ResumeLayout(performLayout: true);
            // Re-syncs the width after layout resumes, because the table's width also feeds
            // GetContentTextWidth on the next render.
            SyncTableWidth(_contentHost, _contentTable, 520);
        }

        /// <summary>
        /// Disposes a control, its children and any font set on it directly. Fonts shared with
        /// the parent are left alone.
        /// </summary>
        private static void DisposeControlTree(Control control)
        {
            // Children are handled first, while their parents still exist, so each child can still
            // compare its font with its parent's.
            foreach (var child in control.Controls.Cast<Control>().ToList())
                DisposeControlTree(child);

            // The font is captured before Dispose because disposing detaches the control from its
            // parent. A control with no parent keeps its font undisposed.
            var ownFont = control.Parent != null && !ReferenceEquals(control.Font, control.Parent.Font) ? control.Font : null;
            control.Dispose();
            ownFont?.Dispose();
        }

        /// <summary>
        /// Builds the top card of a section: a thin accent strip, then the uppercased eyebrow in
        /// the accent color, the title and the intro. Title and intro wrap at a width fixed when
        /// the card is built, which is why a large width change triggers a re-render.
        /// </summary>
        private Control CreateHeroCard(LearnSection section)
        {
            // Passes an allowance of 72 to GetContentTextWidth, which also subtracts the scrollbar
            // width and never returns less than 320.
            var contentWidth = GetContentTextWidth(72);
            var panel = CreatePanelShell(new Padding(0));
            panel.Margin = new Padding(0, 0, 0, 14);
            StylePanelShell(panel, _surfaceColor);

            panel.Controls.Add(new Panel
            {
                Dock = DockStyle.Top,
                Height = 3,
                BackColor = section.AccentColor
            });

            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                Padding = new Padding(24, 18, 24, 20),
                AutoSize = true
            };
            panel.Controls.Add(layout);

            // Rows 0, 1 and 2 place the eyebrow, title and intro in a fixed vertical order in the
            // single column.
            layout.Controls.Add(new Label
            {
                Text = section.Eyebrow.ToUpperInvariant(),
                AutoSize = true,
                Font = new Font("Segoe UI", 8.5F, FontStyle.Bold, GraphicsUnit.Point),
                ForeColor = section.AccentColor,
                Margin = Padding.Empty
            }, 0, 0);

            layout.Controls.Add(new Label
            {
                Text = section.Title,
                AutoSize = true,
                MaximumSize = new Size(contentWidth, 0),
                Font = new Font("Segoe UI Semibold", 20F, FontStyle.Bold, GraphicsUnit.Point),
                ForeColor = _textColor,
                Margin = new Padding(0, 6, 0, 0)
            }, 0, 1);

            layout.Controls.Add(new Label
            {
                Text = section.Intro,
                AutoSize = true,
                MaximumSize = new Size(contentWidth, 0),
                Font = new Font("Segoe UI", 10F, FontStyle.Regular, GraphicsUnit.Point),
                ForeColor = _mutedColor,
                Margin = new Padding(0, 10, 0, 0)
            }, 0, 2);

            return panel;
        }

        /// <summary>
        /// Builds the second card on the alternate surface: a translated heading followed by one
        /// dash bullet per highlight. An empty highlights array leaves only the heading.
        /// </summary>
        private Control CreateOverviewCard(LearnSection section)
        {
            var panel = CreatePanelShell(new Padding(20));
            panel.Margin = new Padding(0, 0, 0, 14);
            StylePanelShell(panel, _surfaceAltColor);

            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                AutoSize = true
            };
            panel.Controls.Add(layout);

            layout.Controls.Add(new Label
            {
                Text = T("What this section covers", "Was dieser Bereich abdeckt", "Wat deze sectie behandelt"),
                AutoSize = true,
                MaximumSize = new Size(GetContentTextWidth(72), 0),
                Font = new Font("Segoe UI Semibold", 11F, FontStyle.Bold, GraphicsUnit.Point),
                ForeColor = _textColor,
                Margin = Padding.Empty
            }, 0, 0);

            // Bullets start at row 1 because row 0 holds the heading.
            for (var i = 0; i < section.Highlights.Length; i++)
                layout.Controls.Add(CreateBulletRow(section.Highlights[i], section.AccentColor), 0, i + 1);

            return panel;
        }

        /// <summary>
        /// Builds one card per block, with its background chosen by style. Tip blends the accent
        /// into the surface: 94 percent toward white in the light palette, or 78 percent toward the
        /// surface color in the dark one. Callout uses the alternate surface, and every other style
        /// uses the plain surface. A 4-pixel accent bar sits on the left, followed by the
        /// uppercased label, the title and the body.
        /// </summary>
        private Control CreateBlockCard(LearnSection section, LearnBlock block)
        {
            // Uses a larger allowance (92) than the hero card, so block text wraps a little
            // narrower.
            var contentWidth = GetContentTextWidth(92);
            var panel = CreatePanelShell(new Padding(0));
            panel.Margin = new Padding(0, 0, 0, 14);
            StylePanelShell(panel,
                block.Style == LearnBlockStyle.Tip ? (_useDarkPalette ? Blend(section.AccentColor, _surfaceColor, 0.78) : Blend(section.AccentColor, Color.White, 0.94)) :
                block.Style == LearnBlockStyle.Callout ? _surfaceAltColor : _surfaceColor);

            panel.Controls.Add(new Panel
            {
                Dock = DockStyle.Left,
                Width = 4,
                BackColor = section.AccentColor
            });

            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                AutoSize = true,
                Padding = new Padding(20, 18, 20, 18)
            };
            panel.Controls.Add(layout);

            layout.Controls.Add(new Label
            {
                Text = block.Label.ToUpperInvariant(),
                AutoSize = true,
                Font = new Font("Segoe UI", 8.5F, FontStyle.Bold, GraphicsUnit.Point),
                ForeColor = section.AccentColor,
                Margin = Padding.Empty
            }, 0, 0);

            layout.Controls.Add(new Label
            {
                Text = block.Title,
                AutoSize = true,
                MaximumSize = new Size(contentWidth, 0),
                Font = new Font("Segoe UI Semibold", 12F, FontStyle.Bold, GraphicsUnit.Point),
                ForeColor = _textColor,
                Margin = new Padding(0, 6, 0, 0)
            }, 0, 1);

            // Steps bodies become numbered rows instead of one paragraph; the other styles show
            // the body as a single wrapped label.
            if (block.Style == LearnBlockStyle.Steps)
            {
                // The steps table takes row 2, the same slot the body label uses for the other
                // styles.
                var steps = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    ColumnCount = 1,
                    AutoSize = true,
                    Margin = new Padding(0, 10, 0, 0)
                };

                // Each newline-separated line becomes one step, and blank lines are dropped. The
                // badge number comes from the line's position, not from any number in the text:
                // "1. Click Import…\n2. Use the…" yields rows 1 and 2, with the "1." and "2."
                // prefixes stripped by TrimStepPrefix.
                var stepParts = block.Body.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                for (var i = 0; i < stepParts.Length; i++)
                    steps.Controls.Add(CreateStepRow(i + 1, TrimStepPrefix(stepParts[i]), section.AccentColor), 0, i);

                layout.Controls.Add(steps, 0, 2);
            }
            else
            {
                layout.Controls.Add(new Label
                {
                    Text = block.Body,
                    AutoSize = true,
                    MaximumSize = new Size(contentWidth, 0),
                    Font = new Font("Segoe UI", 9.75F, FontStyle.Regular, GraphicsUnit.Point),
                    ForeColor = _mutedColor,
                    Margin = new Padding(0, 10, 0, 0)
                }, 0, 2);
            }

            return panel;
        }

        private Control CreateCalloutCard(Color accentColor)
        {
            var panel = CreatePanelShell(new Padding(22));
            StylePanelShell(panel, _surfaceAltColor);

            panel.Controls.Add(new Panel
            {
                Dock = DockStyle.Left,
                Width = 4,
                BackColor = accentColor
            });

            panel.Controls.Add(new Label
            {
                Text = T("Tip", "Hinweis", "Tip"),
                AutoSize = true,
                Font = new Font("Segoe UI Semibold", 12F, FontStyle.Bold, GraphicsUnit.Point),
                ForeColor = _textColor,
                Margin = new Padding(12, 0, 0, 0),
                Location = new Point(18, 18)
            });

            panel.Controls.Add(new Label
            {
                Text = T(
                    "Keep this guide open while testing the workflow on a real workbook. CysaFen is easiest to learn when you import a document, snip once, and immediately inspect the linked result in Excel.",
                    "Lassen Sie diese Anleitung offen, waehrend Sie den Ablauf in einer echten Arbeitsmappe testen. CysaFen lernt man am schnellsten, wenn Sie ein Dokument importieren, einmal ausschneiden und das verknuepfte Ergebnis direkt in Excel pruefen.",
                    "Houd deze gids open terwijl u de workflow op een echte werkmap test. CysaFen leert u het snelst door een document te importeren, eenmaal te snijden en het gekoppelde resultaat direct in Excel te controleren."),
                AutoSize = true,
                MaximumSize = new Size(860, 0),
                Font = new Font("Segoe UI", 9.75F, FontStyle.Regular, GraphicsUnit.Point),
                ForeColor = _mutedColor,
                Margin = new Padding(12, 30, 0, 0),
                Location = new Point(18, 44)
            });

            return panel;
        }

        /// <summary>
        /// Builds one numbered step: a 28-pixel square badge in the accent color, showing the
        /// number in white, sits in a fixed 42-pixel first column, and the wrapped step text fills
        /// the rest of the row.
        /// </summary>
        private Control CreateStepRow(int index, string text, Color accentColor)
        {
            var row = new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 2,
                Margin = new Padding(0, 0, 0, 12),
                ColumnStyles =
                {
                    new ColumnStyle(SizeType.Absolute, 42),
                    new ColumnStyle(SizeType.Percent, 100)
                }
            };

            var badge = CreatePanelShell(Padding.Empty);
            badge.AutoSize = false;
            badge.Size = new Size(28, 28);
            StylePanelShell(badge, accentColor);
            badge.Controls.Add(new Label
            {
                Dock = DockStyle.Fill,
                Text = index.ToString(),
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI Semibold", 9.5F, FontStyle.Bold, GraphicsUnit.Point),
                ForeColor = Color.White
            });

            row.Controls.Add(badge, 0, 0);
            // The text allowance of 134 is the block card's 92 plus the 42-pixel badge column, so
            // step text wraps inside the same right edge as the block body.
            row.Controls.Add(new Label
            {
                Text = text,
                AutoSize = true,
                MaximumSize = new Size(GetContentTextWidth(134), 0),
                Font = new Font("Segoe UI", 10F, FontStyle.Regular, GraphicsUnit.Point),
                ForeColor = _mutedColor,
                Margin = new Padding(0, 3, 0, 0)
            }, 1, 0);

            return row;
        }

        /// <summary>
        /// Builds one highlight row: an accent-colored dash in an 18-pixel column, with the wrapped
        /// text beside it.
        /// </summary>
        private Control CreateBulletRow(string text, Color accentColor)
        {
            var row = new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 2,
                Margin = new Padding(0, 10, 0, 0),
                ColumnStyles =
                {
                    new ColumnStyle(SizeType.Absolute, 18),
                    new ColumnStyle(SizeType.Percent, 100)
                }
            };

            row.Controls.Add(new Label
            {
                Text = "-",
                AutoSize = true,
                Font = new Font("Segoe UI", 10F, FontStyle.Bold, GraphicsUnit.Point),
                ForeColor = accentColor,
                Margin = new Padding(0, 0, 0, 0)
            }, 0, 0);

            // The allowance of 110 is 92 plus this row's 18-pixel dash column.
            row.Controls.Add(new Label
            {
                Text = text,
                AutoSize = true,
                MaximumSize = new Size(GetContentTextWidth(110), 0),
                Font = new Font("Segoe UI", 9.75F, FontStyle.Regular, GraphicsUnit.Point),
                ForeColor = _mutedColor,
                Margin = Padding.Empty
            }, 1, 0);

            return row;
        }

        private Control CreateChip(string text, Color accentColor)
        {
            var chip = CreatePanelShell(new Padding(12, 7, 12, 7));
            chip.Margin = new Padding(0, 0, 10, 10);
            StylePanelShell(chip, _useDarkPalette ? Blend(accentColor, _surfaceColor, 0.74) : Blend(accentColor, Color.White, 0.90));
            chip.Controls.Add(new Label
            {
                AutoSize = true,
                Text = text,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold, GraphicsUnit.Point),
                ForeColor = _textColor,
                Margin = Padding.Empty
            });
            return chip;
        }

        private Control CreateCapsule(string text, Color accentColor)
        {
            var capsule = CreatePanelShell(new Padding(12, 6, 12, 6));
            StylePanelShell(capsule, _useDarkPalette ? Blend(accentColor, Color.Black, 0.24) : Blend(accentColor, Color.White, 0.84));
            capsule.Controls.Add(new Label
            {
                Text = text.ToUpperInvariant(),
                AutoSize = true,
                Font = new Font("Segoe UI", 8.5F, FontStyle.Bold, GraphicsUnit.Point),
                ForeColor = accentColor,
                Margin = Padding.Empty
            });
            return capsule;
        }

        /// <summary>
        /// Builds a fixed-size nav card sized from the measured title font. Height is one text line
        /// plus 30 pixels, but at least 64. The badge is 24 pixels smaller than the card height,
        /// but at least 26. Width is the title's measured width plus 92, but at least 210. Example:
        /// a 19-pixel line gives a 64-high card and a 40-pixel badge, and a title measuring 150
        /// pixels gives a 242-wide card.
        /// </summary>
        private NavCard CreateNavCard(LearnSection section)
        {
            var titleFont = new Font("Segoe UI Semibold", 10.5F, FontStyle.Bold, GraphicsUnit.Point);
            // The sample string is measured only for the height of one line in the title font; its
            // width is not used.
            var oneLineHeight = TextRenderer.MeasureText("Ag", titleFont).Height;
            var cardHeight = Math.Max(64, oneLineHeight + 30);
            var badgeSize = Math.Max(26, cardHeight - 24);
            var cardWidth = Math.Max(
                210,
                TextRenderer.MeasureText(section.Title, titleFont).Width + 92);

            var root = CreatePanelShell(Padding.Empty);
            root.AutoSize = false;
            root.Width = cardWidth;
            root.Height = cardHeight;
            root.Margin = new Padding(0, 0, 12, 12);
            root.Cursor = Cursors.Hand;

            var surface = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 1,
                ColumnCount = 3,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            surface.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // The first column is the 4-pixel accent strip that StyleNavCard recolors for the
            // selected state.
            surface.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 4));
            // The badge column is badgeSize + 16, and the badge cell pads 10 on the left and 6 on
            // the right, so the badge itself is exactly badgeSize wide. Equal top and bottom
            // padding of (cardHeight − badgeSize) / 2 centers it vertically: 12 pixels each for a
            // 64-high card with a 40-pixel badge.
            surface.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, badgeSize + 16));
            surface.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.Controls.Add(surface);

            var accent = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty
            };
            surface.Controls.Add(accent, 0, 0);

            var badgeCell = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(10, ((cardHeight - badgeSize) / 2), 6, ((cardHeight - badgeSize) / 2)),
                Margin = Padding.Empty
            };
            surface.Controls.Add(badgeCell, 1, 0);

            var badge = CreatePanelShell(Padding.Empty);
            badge.Dock = DockStyle.Fill;
            badgeCell.Controls.Add(badge);

            var badgeLabel = new Label
            {
                Dock = DockStyle.Fill,
                Text = section.Badge,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI Semibold", 8.5F, FontStyle.Bold, GraphicsUnit.Point)
            };
            badge.Controls.Add(badgeLabel);

            var title = new Label
            {
                Text = section.Title,
                Dock = DockStyle.Fill,
                AutoSize = false,
                Font = titleFont,
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = new Padding(0, 0, 16, 0)
            };
            surface.Controls.Add(title, 2, 0);

            var hiddenSubtitle = new Label
            {
                Text = string.Empty,
                AutoSize = true,
                Visible = false
            };
            root.Controls.Add(hiddenSubtitle);

            // One handler is attached to the card and, through WireClick, to every control already
            // inside it, so a click on the badge or the title also selects the section.
            EventHandler handler = (s, e) => ShowSection(section);
            WireClick(root, handler);

            // The NavCard keeps the inner controls that StyleNavCard recolors later.
            return new NavCard(section, root, accent, badge, badgeLabel, title, hiddenSubtitle);
        }

        /// <summary>
        /// Recolors one nav card for the selected or normal state. Selected cards get a tinted
        /// root, a full accent strip, an accent badge and white badge text. Unselected cards get
        /// the plain surface, a faded strip, a faint badge and accent-colored badge text.
        /// </summary>
        private void StyleNavCard(NavCard card, bool selected)
        {
            StylePanelShell(
                card.Root,
                selected
                    ? (_useDarkPalette ? Blend(card.Section.AccentColor, _surfaceColor, 0.16) : Blend(card.Section.AccentColor, Color.White, 0.88))
                    : _surfaceColor);
            // This must run after the root has been styled, because the unselected strip is
            // blended 72 percent toward the root's new back color.
            card.Accent.BackColor = selected ? card.Section.AccentColor : Blend(card.Section.AccentColor, card.Root.BackColor, 0.72);
            StylePanelShell(
                card.Badge,
                selected ? card.Section.AccentColor :
                _useDarkPalette ? Blend(card.Section.AccentColor, _surfaceAltColor, 0.56) : Blend(card.Section.AccentColor, Color.White, 0.92));
            card.BadgeLabel.ForeColor = selected ? Color.White : card.Section.AccentColor;
            card.TitleLabel.ForeColor = _textColor;
            card.SubtitleLabel.ForeColor = _mutedColor;
        }

        /// <summary>
        /// Auto-sizing panel used as the base for cards and badges. Its white background is only a
        /// default, which callers replace through StylePanelShell.
        /// </summary>
        private static Panel CreatePanelShell(Padding padding)
        {
            return new Panel
            {
                Padding = padding,
                BorderStyle = BorderStyle.None,
                BackColor = Color.White,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink
            };
        }

        /// <summary>
        /// The single place where panel shells get their background; it sets BackColor and nothing
        /// else.
        /// </summary>
        private void StylePanelShell(Panel panel, Color backColor)
        {
            panel.BackColor = backColor;
        }

        /// <summary>
        /// Appends a control as the new last row. The post-increment returns the old RowCount as
        /// the row index, an auto-size style is added for that row, and left-right anchoring
        /// stretches the control across the column.
        /// </summary>
        private static void AddTableRow(TableLayoutPanel table, Control control)
        {
            var rowIndex = table.RowCount++;
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            control.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            table.Controls.Add(control, 0, rowIndex);
        }

        /// <summary>
        /// Keeps both hosts' inner widths in sync on every resize, but rebuilds the section only
        /// when the host width has moved at least 24 pixels since the last rebuild. Example: after
        /// a rebuild at 900, a resize to 910 only re-syncs widths, while a resize to 930 rebuilds
        /// and records 930. A zero or negative width never triggers a rebuild.
        /// </summary>
        private void HandleContentHostResize()
        {
            SyncTableWidth(_contentHost, _contentTable, 520);
            SyncFlowWidth(_navHost, _navTable, 520);
            var hostWidth = _contentHost.ClientSize.Width;
            if (_selectedSection == null || hostWidth <= 0 || Math.Abs(hostWidth - _lastContentLayoutWidth) < 24)
                return;

            _lastContentLayoutWidth = hostWidth;
            RenderSection(_selectedSection);
        }

        /// <summary>
        /// Returns the width at which text labels may wrap: the content table's width when it has
        /// one, otherwise the host's client width, less the caller's allowance and the vertical
        /// scrollbar width, and never below 320. Example: a 900-wide table, an allowance of 92 and
        /// a 17-pixel scrollbar give 791; a 400-wide table gives 320.
        /// </summary>
        private int GetContentTextWidth(int horizontalPadding)
        {
            var availableWidth = (_contentTable.Width > 0 ? _contentTable.Width : _contentHost.ClientSize.Width) -
                                 horizontalPadding - SystemInformation.VerticalScrollBarWidth;
            return Math.Max(320, availableWidth);
        }

        /// <summary>
        /// Sets the table to the host's client width less the scrollbar width and 6 more pixels,
        /// but never below minWidth, so the content stays clear of the vertical scrollbar.
        /// </summary>
        private static void SyncTableWidth(Panel host, TableLayoutPanel table, int minWidth)
        {
            table.Width = Math.Max(minWidth, host.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 6);
        }

        /// <summary>
        /// Applies the same width rule to the nav flow and caps its MaximumSize at that width, so
        /// the auto-sizing flow wraps cards instead of growing wider. The host is then set to the
        /// flow's preferred height at that width, with a floor of 54. Example: if three cards fit
        /// per row, six cards make two rows and the host grows to their combined height.
        /// </summary>
        private static void SyncFlowWidth(Panel host, FlowLayoutPanel flow, int minWidth)
        {
            var width = Math.Max(minWidth, host.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 6);
            flow.Width = width;
            flow.MaximumSize = new Size(width, 0);
            host.Height = Math.Max(54, flow.GetPreferredSize(new Size(width, 0)).Height);
        }

        /// <summary>
        /// Attaches the handler to a control and, recursively, to all of its current children;
        /// controls added later are not wired.
        /// </summary>
        private static void WireClick(Control control, EventHandler handler)
        {
            control.Click += handler;
            foreach (Control child in control.Controls)
                WireClick(child, handler);
        }

        /// <summary>
        /// Removes a leading number-and-dot prefix such as "3. " from a step line. The trimmed text
        /// comes back otherwise unchanged when there is no dot, the dot is the first character, any
        /// character before the dot is not a digit, or nothing follows the dot. Examples: "2. Use
        /// the viewer" gives "Use the viewer"; "Note. x" and ".5" are unchanged; "12." stays "12.";
        /// null gives an empty string.
        /// </summary>
        private static string TrimStepPrefix(string text)
        {
            var trimmed = (text ?? string.Empty).Trim();
            var dotIndex = trimmed.IndexOf('.');
            if (dotIndex <= 0)
                return trimmed;

            for (var i = 0; i < dotIndex; i++)
            {
                if (!char.IsDigit(trimmed[i]))
                    return trimmed;
            }

            return dotIndex + 1 < trimmed.Length ? trimmed.Substring(dotIndex + 1).Trim() : trimmed;
        }

        /// <summary>
        /// Mixes two colors channel by channel, moving from baseColor toward overlayColor by
        /// amount, which is clamped to 0–1. The result is always fully opaque. Example: (100, 100,
        /// 100) blended toward white at 0.25 gives 100 + 155 × 0.25 = 138.75, which rounds to 139
        /// in each channel.
        /// </summary>
        private static Color Blend(Color baseColor, Color overlayColor, double amount)
        {
            amount = Math.Max(0, Math.Min(1, amount));
            return Color.FromArgb(
                255,
                (int)Math.Round(baseColor.R + ((overlayColor.R - baseColor.R) * amount)),
                (int)Math.Round(baseColor.G + ((overlayColor.G - baseColor.G) * amount)),
                (int)Math.Round(baseColor.B + ((overlayColor.B - baseColor.B) * amount)));
        }

        /// <summary>
        /// Chooses the section set by exact language code: "de" gives German, and any other value,
        /// including null, gives English.
        /// </summary>
        private static List<LearnSection> BuildSections(string languageCode)
        {
            return languageCode == "de" ? BuildSectionsGerman() : BuildSectionsEnglish();
        }

        /// <summary>
        /// English section data. Each section supplies, in order, the title, nav text, badge text,
        /// eyebrow, accent color, intro, highlight bullets and content blocks. Steps bodies are
        /// newline-separated lines with "N." prefixes, which are stripped when rendered.
        /// </summary>
        private static List<LearnSection> BuildSectionsEnglish()
        {
            return new List<LearnSection>
            {
                new LearnSection(
                    "Getting Started",
                    "Import files, navigate the viewer, and place your first linked evidence.",
                    "GS",
                    "Start Here",
                    ColorTranslator.FromHtml("#0a8b58"),
                    "Use this guide when you want to move from a blank workbook to a fully linked evidence trail without guessing which control to open next.",
                    new[] { "Import PDFs, images, and Word files", "Snip directly into the active cell", "Preserve review-ready metadata" },
                    new[]
                    {
                        new LearnBlock("Quick Start", "1. Click Import to load supporting PDFs, images, or Word documents.\n2. Use the Image Viewer to move between pages, zoom in, and search for text.\n3. Select an Excel cell, choose the snipping tool you need, and drag across the evidence.", LearnBlockStyle.Steps, "Workflow"),
                        new LearnBlock("Why It Feels Fast", "Each capture writes evidence into the worksheet and records the document, page, and coordinates behind it. Reviewers can jump back to source support without hunting through folders.", LearnBlockStyle.Standard, "Overview"),
                        new LearnBlock("Best Practice", "Save the workbook locally before heavy snipping. CysaFen references the workbook path to keep linked evidence stable while you build the workpaper.", LearnBlockStyle.Tip, "Pro Tip")
                    }),
                new LearnSection(
                    "Snipping Tools",
                    "Pick the right capture mode for text, tables, exceptions, totals, and reviewer notes.",
                    "ST",
                    "Capture Modes",
                    ColorTranslator.FromHtml("#1f7ae0"),
                    "CysaFen works best when each snip matches the type of evidence you are documenting. The result is cleaner output and faster review.",
                    new[] { "Narrative and table capture", "Exception and validation markers", "Notes, totals, and redaction" },
                    new[]
                    {
                        new LearnBlock("Text and Table Snips", "Use Text Snip for narrative evidence such as policy wording or invoice descriptions. Use Table Snip when the source is structured and you want headers, rows, and totals preserved for spreadsheet use.", LearnBlockStyle.Standard, "Core Tools"),
                        new LearnBlock("Error, Tick, Sum, and Remove", "Error Snip flags exceptions, Tick Snip marks validated items, Sum Snip supports corroboration of totals, and Remove Snip deletes an existing highlight (and unlinks its Excel cell) when you click it.", LearnBlockStyle.Standard, "Review Signals"),
                        new LearnBlock("Notes and Redaction", "Add Note lets you draw a note box or click an existing highlight to add commentary, with an optional on-image display. Redact blacks out a selected region in the viewer.", LearnBlockStyle.Callout, "Context"),
                        new LearnBlock("Execution Habit", "Keep the active cell aligned with the document region you are reviewing. When the worksheet and viewer stay in sync, snipping becomes much faster.", LearnBlockStyle.Tip, "Pro Tip")
                    }),
                new LearnSection(
                    "Doc Sync",
                    "Match worksheet values back to source documents with confidence controls and reviewer visibility.",
                    "DS",
                    "Document Matching",
                    ColorTranslator.FromHtml("#1679b6"),
                    "Doc Sync is built for high-volume confirmation work. It searches loaded documents for values from your sheet and writes matched evidence back where you need it.",
                    new[] { "Modeless matching workflow", "Tolerance and confidence controls", "Jump-back review metadata" },
                    new[]
                    {
                        new LearnBlock("Recommended Flow", "1. Load all supporting documents into the Image Viewer.\n2. Open Doc Sync and select the documents to search.\n3. Map the input and output columns, then tune header row, tolerance, and confidence.\n4. Run Match all rows and review the linked results written back into Excel.", LearnBlockStyle.Steps, "Workflow"),
                        new LearnBlock("What to Tune", "Use fuzzy or partial matching when source text is inconsistent. Increase numeric tolerance when rounding or formatting differences are expected. Lower confidence only when you have a reason to review broader candidate sets.", LearnBlockStyle.Standard, "Settings"),
                        new LearnBlock("Reviewer Advantage", "Matched cells can carry hyperlink and comment metadata, which makes walkthrough and partner review much easier.", LearnBlockStyle.Callout, "Outcome")
                    }),
                new LearnSection(
                    "Multi-Document Extract",
                    "Extract the same regions across many files without repeating setup on every page.",
                    "ME",
                    "Batch Extraction",
                    ColorTranslator.FromHtml("#c48a12"),
                    "This workflow is ideal when the same layout appears again and again, such as audit reports, invoice packs, or repeated control sheets.",
                    new[] { "Reusable extraction regions", "Repeat per document or page", "Export-ready batch results" },
                    new[]
                    {
                        new LearnBlock("Set Up Once, Run Many", "1. Draw a region and give it a clear label.\n2. Choose whether it repeats per document or per page.\n3. Add more regions as needed and choose the documents to include.\n4. Run Extract and export the combined results to Excel when the preview looks right.", LearnBlockStyle.Steps, "Workflow"),
                        new LearnBlock("When It Works Best", "Use this tool when the data lives in predictable positions. Repeated layouts let CysaFen reuse your setup instead of forcing you to snip each document one by one.", LearnBlockStyle.Standard, "Use Case"),
                        new LearnBlock("Precision Tip", "Zoom in before defining regions, and spot-check the placement on a few different files before launching the full run.", LearnBlockStyle.Tip, "Pro Tip")
                    }),
                new LearnSection(
                    "Image Viewer",
                    "Navigate source files quickly, search them, and keep highlights aligned with worksheet evidence.",
                    "IV",
                    "Source Review",
                    ColorTranslator.FromHtml("#0f8f8b"),
                    "The Image Viewer is the control room for document review. It keeps source documents visible while the worksheet remains the destination for captured support.",
                    new[] { "Document and page navigation", "Search hits and overlay highlights", "Detached viewer support" },
                    new[]
                    {
                        new LearnBlock("Navigation", "Change documents, jump pages directly, and zoom with the slider, mouse wheel, or touchpad gestures. The faster you move through a file, the less time you spend breaking audit flow.", LearnBlockStyle.Standard, "Core Experience"),
                        new LearnBlock("Highlights and Notes", "Search hits, snips, and notes appear as overlays so you can understand context without leaving the page. Selecting a snipped Excel cell can scroll the viewer back to the right location.", LearnBlockStyle.Standard, "Visual Context"),
                        new LearnBlock("Detached Viewing", "Launch the External Viewer when you want a dedicated screen for source documents. It works especially well on dual-monitor setups.", LearnBlockStyle.Callout, "Workflow Booster")
                    }),
                new LearnSection(
                    "Settings & Tips",
                    "Tune CysaFen for your team’s preferred colors, zoom behavior, and daily review habits.",
                    "PX",
                    "Preferences",
                    ColorTranslator.FromHtml("#6f7f35"),
                    "A few settings changes can make CysaFen feel much more personal. The goal is faster reading, clearer evidence states, and less friction during review.",
                    new[] { "Snip colors and zoom behavior", "Auto vs image OCR for text snips", "Cleaner review habits" },
                    new[]
                    {
                        new LearnBlock("Customize the Workspace", "Open Settings for snip colors and zoom smoothness/sensitivity. Use Auto or Images Only in the viewer toolbar for PDF text capture. Choose whether a note shows on the image in the note editor—not in Settings.", LearnBlockStyle.Standard, "Preferences"),
                        new LearnBlock("Daily Habits That Help", "Save the workbook regularly, remove documents you no longer need, and keep the document list tidy when a workpaper grows large.", LearnBlockStyle.Standard, "Productivity"),
                        new LearnBlock("Review Setup", "If you expect heavy walkthrough or partner review, keep notes concise, use consistent snip colors, and open the External Viewer on a second monitor.", LearnBlockStyle.Tip, "Pro Tip")
                    })
            };
        }

        /// <summary>
        /// German counterpart with the same six sections in the same order, and the same badges,
        /// accent colors and block styles, so only the text differs between the two languages.
        /// </summary>
        private static List<LearnSection> BuildSectionsGerman()
        {
            return new List<LearnSection>
            {
                new LearnSection(
                    "Erste Schritte",
                    "Dateien importieren, im Viewer navigieren und die erste verknuepfte Evidenz platzieren.",
                    "GS",
                    "Start",
                    ColorTranslator.FromHtml("#0a8b58"),
                    "Diese Anleitung hilft Ihnen vom leeren Workbook bis zu einer voll verknuepften Evidenzspur, ohne lange nach der richtigen Funktion zu suchen.",
                    new[] { "PDFs, Bilder und Word-Dateien importieren", "Direkt in die aktive Zelle ausschneiden", "Pruefungsfaehige Metadaten behalten" },
                    new[]
                    {
                        new LearnBlock("Schnellstart", "1. Klicken Sie auf Import, um PDFs, Bilder oder Word-Dateien zu laden.\n2. Nutzen Sie den Image Viewer fuer Seitenwechsel, Zoom und Textsuche.\n3. Waehlen Sie eine Excel-Zelle, dann das passende Cut-Tool und ziehen Sie ueber die Evidenz.", LearnBlockStyle.Steps, "Ablauf"),
                        new LearnBlock("Warum es schnell ist", "Jeder Capture schreibt die Evidenz ins Blatt und speichert Dokument, Seite und Koordinaten. Reviewer koennen direkt zur Quelle springen, ohne in Ordnern zu suchen.", LearnBlockStyle.Standard, "Ueberblick"),
                        new LearnBlock("Best Practice", "Speichern Sie die Arbeitsmappe lokal, bevor Sie intensiv snippen. CysaFen nutzt den Workbook-Pfad fuer stabile Verknuepfungen.", LearnBlockStyle.Tip, "Profi-Tipp")
                    }),
                new LearnSection(
                    "Cut-Werkzeuge",
                    "Den richtigen Modus fuer Text, Tabellen, Ausnahmen, Summen und Notizen waehlen.",
                    "ST",
                    "Capture-Modi",
                    ColorTranslator.FromHtml("#1f7ae0"),
                    "CysaFen funktioniert am besten, wenn jeder Cut zum Evidenztyp passt. Das liefert sauberere Ergebnisse und schnellere Reviews.",
                    new[] { "Text- und Tabellen-Capture", "Ausnahme- und Validierungsmarker", "Notizen, Summen und Schwaerzung" },
                    new[]
                    {
                        new LearnBlock("Text- und Table-Cut", "Text Cut ist ideal fuer Fliesstext wie Richtlinien oder Beschreibungen. Table Cut ist fuer strukturierte Inhalte mit Spalten/Zeilen gedacht.", LearnBlockStyle.Standard, "Kernwerkzeuge"),
                        new LearnBlock("Error, Tick, Sum und Remove", "Error Cut markiert Ausnahmen, Tick Cut markiert gepruefte Positionen, Sum Cut unterstuetzt Summenabgleiche und Remove Cut entfernt per Klick einen bestehenden Highlight und loest die Excel-Verknuepfung.", LearnBlockStyle.Standard, "Review-Signale"),
                        new LearnBlock("Notizen und Schwaerzung", "Add Note: Notizfeld zeichnen oder vorhandenen Highlight anklicken; Anzeige auf dem Bild optional. Redact Doc schwaerzt den gewaehlten Bereich im Viewer.", LearnBlockStyle.Callout, "Kontext"),
                        new LearnBlock("Arbeitsweise", "Halten Sie aktive Zelle und Dokumentbereich synchron. Dann werden Cuts deutlich schneller und konsistenter.", LearnBlockStyle.Tip, "Profi-Tipp")
                    }),
                new LearnSection(
                    "Doc Sync",
                    "Blattwerte mit Konfidenz- und Toleranzsteuerung zur Quelle matchen.",
                    "DS",
                    "Dokument-Matching",
                    ColorTranslator.FromHtml("#1679b6"),
                    "Doc Sync ist fuer hohes Volumen gebaut. Es durchsucht geladene Dokumente nach Blattwerten und schreibt Treffer direkt zurueck ins Excel.",
                    new[] { "Modeless Matching-Workflow", "Toleranz- und Konfidenzsteuerung", "Ruecksprung-Metadaten" },
                    new[]
                    {
                        new LearnBlock("Empfohlener Ablauf", "1. Laden Sie alle Quelldokumente in den Image Viewer.\n2. Oeffnen Sie Doc Sync und waehlen Sie die zu durchsuchenden Dokumente.\n3. Mappen Sie Input/Output-Spalten und stellen Sie Header, Toleranz und Konfidenz ein.\n4. Starten Sie Match all rows und pruefen Sie die verknuepften Ergebnisse.", LearnBlockStyle.Steps, "Ablauf"),
                        new LearnBlock("Was man einstellen sollte", "Nutzen Sie fuzzy oder partial matching bei inkonsistentem Text. Erhoehen Sie numerische Toleranz bei Rundung/Formatierung. Senken Sie Konfidenz nur bei begruendetem Bedarf.", LearnBlockStyle.Standard, "Einstellungen"),
                        new LearnBlock("Vorteil fuer Reviewer", "Gematchte Zellen koennen Hyperlink- und Kommentar-Metadaten tragen. Das vereinfacht Walkthroughs und Partner-Review deutlich.", LearnBlockStyle.Callout, "Ergebnis")
                    }),
                new LearnSection(
                    "Multi-Dokument-Extraktion",
                    "Gleiche Regionen ueber viele Dateien extrahieren, ohne Setup staendig zu wiederholen.",
                    "ME",
                    "Batch-Extraktion",
                    ColorTranslator.FromHtml("#c48a12"),
                    "Dieser Workflow ist ideal fuer wiederkehrende Layouts, z. B. Berichte, Rechnungsstapel oder standardisierte Kontrollblaetter.",
                    new[] { "Wiederverwendbare Regionen", "Wiederholung pro Dokument oder Seite", "Exportfaehige Batch-Ergebnisse" },
                    new[]
                    {
                        new LearnBlock("Einmal einrichten, mehrfach nutzen", "1. Region zeichnen und eindeutig benennen.\n2. Wiederholung pro Dokument oder pro Seite waehlen.\n3. Weitere Regionen hinzufuegen und Dokumente waehlen.\n4. Extract starten und Vorschau pruefen, dann nach Excel exportieren.", LearnBlockStyle.Steps, "Ablauf"),
                        new LearnBlock("Wann es am besten funktioniert", "Das Tool ist stark bei stabilen Positionen im Dokument. Wiederkehrende Layouts sparen viel manuelle Snip-Arbeit.", LearnBlockStyle.Standard, "Einsatz"),
                        new LearnBlock("Praezisions-Tipp", "Vor dem Definieren hineinzoomen und die Platzierung auf mehreren Dateien gegenpruefen.", LearnBlockStyle.Tip, "Profi-Tipp")
                    }),
                new LearnSection(
                    "Image Viewer",
                    "Quellen schnell navigieren, durchsuchen und Highlights mit Blatt-Evidenz synchron halten.",
                    "IV",
                    "Quellen-Review",
                    ColorTranslator.FromHtml("#0f8f8b"),
                    "Der Image Viewer ist die Steuerzentrale fuer Dokument-Review. Quellen bleiben sichtbar, waehrend Excel das Ziel fuer Evidenz ist.",
                    new[] { "Dokument- und Seitennavigation", "Suchtreffer und Overlay-Highlights", "Losgeloester Viewer" },
                    new[]
                    {
                        new LearnBlock("Navigation", "Zwischen Dokumenten wechseln, Seiten direkt anspringen und per Slider, Mausrad oder Touchpad zoomen.", LearnBlockStyle.Standard, "Kernfunktionen"),
                        new LearnBlock("Highlights und Notizen", "Suchtreffer, Cuts und Notizen erscheinen als Overlays. Bei Auswahl einer verknuepften Excel-Zelle springt der Viewer zur richtigen Stelle.", LearnBlockStyle.Standard, "Visualisierung"),
                        new LearnBlock("Losgeloester Viewer", "Nutzen Sie den External Viewer fuer einen dedizierten Quellenbildschirm, besonders sinnvoll bei zwei Monitoren.", LearnBlockStyle.Callout, "Workflow-Booster")
                    }),
                new LearnSection(
                    "Einstellungen & Tipps",
                    "CysaFen auf bevorzugte Farben, Zoom-Verhalten und Review-Gewohnheiten abstimmen.",
                    "PX",
                    "Praeferenzen",
                    ColorTranslator.FromHtml("#6f7f35"),
                    "Ein paar Einstellungen machen CysaFen oft deutlich angenehmer: schnelleres Lesen, klarere Evidenz-Zustaende und weniger Reibung im Review.",
                    new[] { "Snip-Farben und Zoom", "Auto vs. Bild-OCR fuer Text", "Saubere Review-Routine" },
                    new[]
                    {
                        new LearnBlock("Workspace anpassen", "Einstellungen: Snip-Farben, Zoom-Sensitivitaet und Smoothness. In der Viewer-Leiste: Auto oder Images Only fuer PDF-Text. Notiz auf dem Bild nur im Notiz-Dialog, nicht in den Einstellungen.", LearnBlockStyle.Standard, "Praeferenzen"),
                        new LearnBlock("Hilfreiche Tagesroutine", "Workbook regelmaessig speichern, nicht benoetigte Dokumente entfernen und die Dokumentliste sauber halten.", LearnBlockStyle.Standard, "Produktivitaet"),
                        new LearnBlock("Review-Setup", "Bei intensivem Walkthrough kurze Notizen, konsistente Farben und den External Viewer auf einem zweiten Monitor nutzen.", LearnBlockStyle.Tip, "Profi-Tipp")
                    })
            };
        }

        /// <summary>
        /// Holds the inner controls of one nav card plus the section it selects, so StyleNavCard
        /// can recolor the card directly.
        /// </summary>
        private sealed class NavCard
        {
            public NavCard(
                LearnSection section,
                Panel root,
                Panel accent,
                Panel badge,
                Label badgeLabel,
                Label titleLabel,
                Label subtitleLabel)
            {
                Section = section;
                Root = root;
                Accent = accent;
                Badge = badge;
                BadgeLabel = badgeLabel;
                TitleLabel = titleLabel;
                SubtitleLabel = subtitleLabel;
            }

            public LearnSection Section { get; }
            public Panel Root { get; }
            public Panel Accent { get; }
            public Panel Badge { get; }
            public Label BadgeLabel { get; }
            public Label TitleLabel { get; }
            public Label SubtitleLabel { get; }
        }

        /// <summary>
        /// Immutable content for one section. Title labels both the nav card and the header card,
        /// and Badge is the short text in the nav badge. Eyebrow appears uppercased above the
        /// title, and Intro sits under it. Each Highlights entry becomes a bullet in the overview
        /// card, and each Blocks entry becomes its own card. AccentColor tints strips, badges and
        /// captions.
        /// </summary>
        private sealed class LearnSection
        {
            public LearnSection(
                string title,
                string navText,
                string badge,
                string eyebrow,
                Color accentColor,
                string intro,
                string[] highlights,
                LearnBlock[] blocks)
            {
                Title = title;
                NavText = navText;
                Badge = badge;
                Eyebrow = eyebrow;
                AccentColor = accentColor;
                Intro = intro;
                Highlights = highlights;
                Blocks = blocks;
            }

            public string Title { get; }
            public string NavText { get; }
            public string Badge { get; }
            public string Eyebrow { get; }
            public Color AccentColor { get; }
            public string Intro { get; }
            public string[] Highlights { get; }
            public LearnBlock[] Blocks { get; }
        }

        /// <summary>
        /// One content card: Label is the uppercased caption, Title the heading, and Body either a
        /// paragraph or, for Steps, newline-separated numbered lines.
        /// </summary>
        private sealed class LearnBlock
        {
            public LearnBlock(string title, string body, LearnBlockStyle style, string label)
            {
                Title = title;
                Body = body;
                Style = style;
                Label = label;
            }

            public string Title { get; }
            public string Body { get; }
            public LearnBlockStyle Style { get; }
            public string Label { get; }
        }

        /// <summary>
        /// Selects how CreateBlockCard draws a block. Steps splits the body into numbered rows, and
        /// Tip and Callout change only the background. Standard and Steps use the plain surface.
        /// </summary>
        private enum LearnBlockStyle
        {
            Standard,
            Steps,
            Tip,
            Callout
        }
    }
}
