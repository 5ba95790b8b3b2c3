/*
 * Builds a modal WinForms dialog for writing a note and choosing whether it shows on the image,
 * its text and background colors, background opacity and font size, with a live painted preview.
 * The caller constructs it with current values, shows it, and on OK reads the public properties.
 * The two color fields are rewritten by the color dialogs, the opacity field and template
 * application, and each change invalidates the preview so its Paint handler redraws from current
 * state. Named templates live as one JSON list in the user settings: loaded into a list and the
 * combo box, changed in memory, written back whole, then reloaded.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;

namespace ExcelAddIn1
{
    /// <summary>
    /// Provides the NoteEditorForm behavior for ExcelAddIn1.
    /// </summary>
    internal sealed class NoteEditorForm : Form
    {
        /// <summary>
        /// Stores settings for the standalone note box.
        /// </summary>
        private readonly bool _isStandaloneNoteBox;

        /// <summary>
        /// Stores the NoteEditorForm form header label.
        /// </summary>
        private readonly Label _titleLabel;

        /// <summary>
        /// Stores the NoteEditorForm form header label.
        /// </summary>
        private readonly Label _subtitleLabel;

        /// <summary>
        /// Stores the NoteEditorForm form header label.
        /// </summary>
        private readonly Label _textLabel;

        /// <summary>
        /// Stores the NoteEditorForm form input.
        /// </summary>
        private readonly TextBox _textBox;

        /// <summary>
        /// Stores the NoteEditorForm form element.
        /// </summary>
        private readonly Panel _textBoxFrame;

        /// <summary>
        /// Stores the NoteEditorForm form header label.
        /// </summary>
        private readonly Label _templateLabel;

        /// <summary>
        /// Stores the NoteEditorForm form combo box.
        /// </summary>
        private readonly ComboBox _templateComboBox;

        /// <summary>
        /// Stores NoteEditorForm-specific state.
        /// </summary>
        private readonly Button _applyTemplateButton;

        /// <summary>
        /// Stores the NoteEditorForm form control.
        /// </summary>
        private readonly Button _saveTemplateButton;

        /// <summary>
        /// Stores the NoteEditorForm form control.
        /// </summary>
        private readonly Button _deleteTemplateButton;

        /// <summary>
        /// Stores the NoteEditorForm form header label.
        /// </summary>
        private readonly Label _templateHintLabel;

        /// <summary>
        /// Stores NoteEditorForm-specific state.
        /// </summary>
        private readonly CheckBox _showCheckbox;

        /// <summary>
        /// Stores the NoteEditorForm form header label.
        /// </summary>
        private readonly Label _previewLabel;

        /// <summary>
        /// Stores the NoteEditorForm form element.
        /// </summary>
        private readonly Panel _previewPanel;

        /// <summary>
        /// Stores the NoteEditorForm form control.
        /// </summary>
        private readonly Button _textColorButton;

        /// <summary>
        /// Stores the NoteEditorForm form control.
        /// </summary>
        private readonly Button _backgroundColorButton;

        /// <summary>
        /// Stores the NoteEditorForm form header label.
        /// </summary>
        private readonly Label _opacityLabel;

        /// <summary>
        /// Stores the NoteEditorForm form numeric field.
        /// </summary>
        private readonly NumericUpDown _opacityUpDown;

        /// <summary>
        /// Stores the selected font size for the NoteEditorForm.
        /// </summary>
        private readonly NumericUpDown _fontSizeUpDown;

        /// <summary>
        /// Stores the NoteEditorForm form button.
        /// </summary>
        private readonly Button _saveButton;

        /// <summary>
        /// Stores the NoteEditorForm form button.
        /// </summary>
        private readonly Button _cancelButton;

        /// <summary>
        /// Stores the text color for the NoteEditorForm.
        /// </summary>
        private Color _noteTextColor;

        /// <summary>
        /// Stores a color for the NoteEditorForm background.
        /// </summary>
        private Color _noteBackgroundColor;

        /// <summary>
        /// Stores whether the NoteEditorForm uses the dark theme.
        /// </summary>
        private bool _useDarkTheme;

        /// <summary>
        /// Stores the NoteEditorForm form color field.
        /// </summary>
        private Color _baseBackColor;

        /// <summary>
        /// Stores the NoteEditorForm form color field.
        /// </summary>
        private Color _surfaceColor;

        /// <summary>
        /// Stores the NoteEditorForm form color field.
        /// </summary>
        private Color _inputColor;

        /// <summary>
        /// Stores the NoteEditorForm form color field.
        /// </summary>
        private Color _foregroundColor;

        /// <summary>
        /// Stores the NoteEditorForm form color field.
        /// </summary>
        private Color _mutedTextColor;

        /// <summary>
        /// Stores the NoteEditorForm form color field.
        /// </summary>
        private Color _borderColor;

        /// <summary>
        /// Stores the saved note template for the NoteEditorForm.
        /// </summary>
        private readonly List<NoteTemplatePreset> _templates = new List<NoteTemplatePreset>();

        /// <summary>
        /// Initializes a new instance of the NoteEditorForm class.
        /// </summary>
        public NoteEditorForm(string noteText, bool showOnImage, Color noteTextColor, Color noteBackgroundColor, float noteFontSize, bool isStandaloneNoteBox)
        {
            // A standalone note box changes the label and button texts, hides the show-on-image
            // checkbox, and makes ShowNoteOnImage report true regardless of that checkbox.
            _isStandaloneNoteBox = isStandaloneNoteBox;
            // An unset Color argument (equal to default, that is Color.Empty) falls back to the
            // shared default note colors, so the swatches and preview start from a real color.
            _noteTextColor = noteTextColor == default ? Utils.DefaultNoteTextColor : noteTextColor;
            _noteBackgroundColor = noteBackgroundColor == default ? Utils.DefaultNoteBackgroundColor : noteBackgroundColor;

            // A blank or whitespace-only incoming note marks this as a new note; the title label
            // below copies this caption.
            Text = string.IsNullOrWhiteSpace(noteText) ? "Add Note" : "Edit Note";
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = SystemFonts.MessageBoxFont;
            // MinimumSize is set before ClientSize; both are derived from the monitor working area
            // and clamped to fixed ranges by the helpers below, and the Shown handler later
            // shrinks the window if it still does not fit.
            MinimumSize = GetResponsiveMinimumSize();
            ClientSize = GetResponsiveClientSize();
            WindowIconHelper.Apply(this);

            // The outer grid has a filling row for the scrollable content and an auto-sized row
            // for Save and Cancel, so the dialog buttons stay visible while the content scrolls.
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(18, 18, 18, 14),
                ColumnCount = 1,
                RowCount = 2
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(layout);

            var contentPanel = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                Margin = Padding.Empty
            };
            layout.Controls.Add(contentPanel, 0, 0);

            // The content grid is docked to the top and auto-sizes to its five stacked cards
            // (header, note text, templates, options, preview); when it grows taller than the
            // AutoScroll panel holding it, that panel scrolls instead of squeezing the cards.
            var contentLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 5,
                Margin = Padding.Empty
            };
            contentLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            contentLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            contentLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            contentLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            contentLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            contentLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            contentPanel.Controls.Add(contentLayout);

            var headerPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Margin = new Padding(0, 0, 0, 12)
            };
            headerPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            headerPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            _titleLabel = new Label
            {
                Text = Text,
                AutoSize = true,
                Font = new Font(SystemFonts.MessageBoxFont.FontFamily, 14F, FontStyle.Bold),
                Margin = Padding.Empty
            };
            headerPanel.Controls.Add(_titleLabel, 0, 0);

            _subtitleLabel = new Label
            {
                Text = _isStandaloneNoteBox
                    ? "The note text will be rendered inside the box you drew on the document."
                    : "Attach reviewer context to this snip and control how it appears on the image.",
                AutoSize = true,
                MaximumSize = new Size(510, 0),
                Margin = new Padding(0, 6, 0, 0)
            };
            headerPanel.Controls.Add(_subtitleLabel, 0, 1);
            contentLayout.Controls.Add(headerPanel, 0, 0);

            // The text card keeps a minimum height of 182 so the multiline box has room inside the
            // auto-sizing content grid; its second row takes whatever height remains after the
            // label.
            var textCard = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Height = 182,
                MinimumSize = new Size(0, 182),
                Padding = new Padding(14),
                Margin = Padding.Empty
            };
            textCard.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            textCard.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            contentLayout.Controls.Add(textCard, 0, 1);

            _textLabel = new Label
            {
                Text = _isStandaloneNoteBox ? "Note text" : "Note for this snip",
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 8),
                Font = new Font(SystemFonts.MessageBoxFont.FontFamily, 9.5F, FontStyle.Bold)
            };
            textCard.Controls.Add(_textLabel, 0, 0);

            _textBoxFrame = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(10),
                MinimumSize = new Size(0, 118),
                Margin = Padding.Empty
            };
            textCard.Controls.Add(_textBoxFrame, 0, 1);

            // AcceptsReturn lets Enter add a new line here instead of pressing the form's
            // AcceptButton. The initial Text is set before the TextChanged handler is attached, so
            // construction raises no preview repaint.
            _textBox = new TextBox
            {
                Dock = DockStyle.Fill,
                Multiline = true,
                AcceptsReturn = true,
                ScrollBars = ScrollBars.Vertical,
                BorderStyle = BorderStyle.None,
                Font = new Font(SystemFonts.MessageBoxFont.FontFamily, 10F, FontStyle.Regular),
                Text = noteText ?? string.Empty
            };
            // The lambda reads _previewPanel when it runs, not when it is attached, so it works
            // even though the panel is only created further down in this constructor.
            _textBox.TextChanged += (s, e) => _previewPanel.Invalidate();
            _textBoxFrame.Controls.Add(_textBox);

            var templateCard = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(14),
                Margin = new Padding(0, 12, 0, 12)
            };
            templateCard.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            templateCard.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            templateCard.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            contentLayout.Controls.Add(templateCard, 0, 2);

            _templateLabel = new Label
            {
                Text = "Templates",
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 8),
                Font = new Font(SystemFonts.MessageBoxFont.FontFamily, 9.5F, FontStyle.Bold)
            };
            templateCard.Controls.Add(_templateLabel, 0, 0);

            // Template controls use the message box font but at least 10.5 points. The item height
            // is measured from that font and the other heights build on it: an item height of 34
            // gives a 42-pixel combo and a 52-pixel row including the 10-pixel bottom padding of
            // its panel.
            var templateControlFont = new Font(
                SystemFonts.MessageBoxFont.FontFamily,
                Math.Max(SystemFonts.MessageBoxFont.SizeInPoints, 10.5F),
                FontStyle.Regular);
            var templateItemHeight = GetComboBoxItemHeight(templateControlFont);
            var templateComboHeight = templateItemHeight + 8;
            var templateComboRowHeight = templateComboHeight + 10;
            // The button row is at least 40 pixels high, or taller if the Delete button's measured
            // minimum height is larger; the fixed-height control row is the sum of its two
            // absolute rows.
            var templateButtonRowHeight = Math.Max(40, GetButtonMinimumSize("Delete").Height);
            var templateControlRow = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = false,
                Height = templateComboRowHeight + templateButtonRowHeight,
                ColumnCount = 1,
                RowCount = 2,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            templateControlRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            templateControlRow.RowStyles.Add(new RowStyle(SizeType.Absolute, templateComboRowHeight));
            templateControlRow.RowStyles.Add(new RowStyle(SizeType.Absolute, templateButtonRowHeight));
            templateCard.Controls.Add(templateControlRow, 0, 1);

            var templateComboPanel = new Panel
            {
                Dock = DockStyle.Top,
                AutoSize = false,
                Height = templateComboRowHeight,
                Margin = Padding.Empty,
                Padding = new Padding(0, 0, 0, 10)
            };

            // The combo is editable so a new name can be typed for saving, with autocomplete
            // against existing names; it is owner-drawn at a fixed item height so
            // TemplateComboBox_DrawItem can paint items in the theme colors.
            _templateComboBox = new ComboBox
            {
                Dock = DockStyle.Top,
                Font = templateControlFont,
                Height = templateComboHeight,
                DropDownStyle = ComboBoxStyle.DropDown,
                DrawMode = DrawMode.OwnerDrawFixed,
                ItemHeight = templateItemHeight,
                AutoCompleteMode = AutoCompleteMode.SuggestAppend,
                AutoCompleteSource = AutoCompleteSource.ListItems,
                IntegralHeight = false,
                DropDownHeight = 220,
                MinimumSize = new Size(0, templateComboHeight),
                Margin = Padding.Empty
            };
            // Both picking and typing re-evaluate the buttons, since Apply and Delete depend on
            // whether the current text names a saved template.
            _templateComboBox.SelectedIndexChanged += (s, e) => UpdateTemplateButtonStates();
            _templateComboBox.TextChanged += (s, e) => UpdateTemplateButtonStates();
            // Marking Return as an input key while the list is closed makes it reach KeyDown as an
            // ordinary key, instead of being processed as a dialog key that would press the form's
            // AcceptButton and close the dialog.
            _templateComboBox.PreviewKeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return && !_templateComboBox.DroppedDown)
                {
                    e.IsInputKey = true;
                }
            };
            _templateComboBox.KeyDown += TemplateComboBox_KeyDown;
            _templateComboBox.DrawItem += TemplateComboBox_DrawItem;
            templateComboPanel.Controls.Add(_templateComboBox);
            templateControlRow.Controls.Add(templateComboPanel, 0, 0);

            var templateButtonRow = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = true,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };

            _applyTemplateButton = new Button
            {
                Text = "Apply",
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                MinimumSize = GetButtonMinimumSize("Apply"),
                Padding = new Padding(12, 5, 12, 5),
                Margin = new Padding(0, 0, 8, 0)
            };
            // All three template buttons act on the text currently in the combo box, whether it
            // was picked from the list or typed.
            _applyTemplateButton.Click += (s, e) => ApplySelectedTemplate();
            templateButtonRow.Controls.Add(_applyTemplateButton);

            _saveTemplateButton = new Button
            {
                Text = "Save",
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                MinimumSize = GetButtonMinimumSize("Save"),
                Padding = new Padding(12, 5, 12, 5),
                Margin = new Padding(0, 0, 8, 0)
            };
            _saveTemplateButton.Click += (s, e) => SaveCurrentTemplate();
            templateButtonRow.Controls.Add(_saveTemplateButton);

            _deleteTemplateButton = new Button
            {
                Text = "Delete",
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                MinimumSize = GetButtonMinimumSize("Delete"),
                Padding = new Padding(12, 5, 12, 5),
                Margin = Padding.Empty
            };
            _deleteTemplateButton.Click += (s, e) => DeleteSelectedTemplate();
            templateButtonRow.Controls.Add(_deleteTemplateButton);
            templateControlRow.Controls.Add(templateButtonRow, 0, 1);

            _templateHintLabel = new Label
            {
                Text = "Choose a saved template to apply it, or click Save to name and store the current note text, colors, opacity and font size.",
                AutoSize = true,
                MaximumSize = new Size(520, 0),
                Margin = new Padding(0, 6, 0, 0)
            };
            templateCard.Controls.Add(_templateHintLabel, 0, 2);

            var optionsCard = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Padding = new Padding(14, 14, 14, 0),
                Margin = new Padding(0, 12, 0, 0)
            };
            contentLayout.Controls.Add(optionsCard, 0, 3);

            // The checkbox is hidden for a standalone note box, where the note is always shown.
            // Its Checked state is set before the handler is attached, so construction does not
            // trigger a repaint.
            _showCheckbox = new CheckBox
            {
                Text = "Show note on image",
                AutoSize = true,
                Checked = showOnImage,
                Visible = !_isStandaloneNoteBox,
                Margin = new Padding(0, 0, 0, 10)
            };
            _showCheckbox.CheckedChanged += (s, e) => _previewPanel.Invalidate();
            optionsCard.Controls.Add(_showCheckbox);

            var colorButtonRow = new FlowLayoutPanel
            {
                Dock = DockStyle.None,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = true,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };

            // Swatch buttons double as color previews: RefreshSwatchButtons paints each with its
            // current color, made opaque, and a contrasting text color.
            _textColorButton = CreateSwatchButton("Text color");
            _textColorButton.Click += (s, e) => ChooseTextColor();
            colorButtonRow.Controls.Add(_textColorButton);

            _backgroundColorButton = CreateSwatchButton("Background");
            _backgroundColorButton.Click += (s, e) => ChooseBackgroundColor();
            colorButtonRow.Controls.Add(_backgroundColorButton);
            optionsCard.Controls.Add(colorButtonRow);

            var valueRow = new FlowLayoutPanel
            {
                Dock = DockStyle.None,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = true,
                Margin = new Padding(0, 10, 0, 0),
                Padding = Padding.Empty
            };

            _opacityLabel = new Label
            {
                Text = "Opacity",
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 6, 6, 0)
            };
            valueRow.Controls.Add(_opacityLabel);

            // Opacity is a whole percent from 0 to 100 in steps of 5, initialised from the
            // background alpha through Utils.AlphaToOpacityPercent before the ValueChanged handler
            // exists, so construction does not rewrite the alpha.
            _opacityUpDown = new NumericUpDown
            {
                Minimum = 0,
                Maximum = 100,
                DecimalPlaces = 0,
                Increment = 5,
                Width = 70,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 2, 18, 0),
                Value = Utils.AlphaToOpacityPercent(_noteBackgroundColor.A)
            };
            _opacityUpDown.ValueChanged += (s, e) => UpdateBackgroundOpacity();
            valueRow.Controls.Add(_opacityUpDown);

            var fontSizeLabel = new Label
            {
                Text = "Font size",
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 6, 6, 0)
            };
            valueRow.Controls.Add(fontSizeLabel);

            // Font size runs from 6 to 24 in half-point steps; a missing or non-positive incoming
            // size starts at 12.
            _fontSizeUpDown = new NumericUpDown
            {
                Minimum = 6,
                Maximum = 24,
                DecimalPlaces = 1,
                Increment = 0.5M,
                Width = 70,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 2, 0, 0),
                Value = noteFontSize > 0 ? (decimal)noteFontSize : 12M
            };
            _fontSizeUpDown.ValueChanged += (s, e) => _previewPanel.Invalidate();
            valueRow.Controls.Add(_fontSizeUpDown);

            optionsCard.Controls.Add(valueRow);
            // On each layout pass the two nested flow rows get the card's client width minus its
            // 28 pixels of horizontal padding, but at least 1, so their contents wrap inside the
            // card; a 560-pixel card gives 532.
            optionsCard.Layout += (s, e) =>
            {
                var wrappedWidth = Math.Max(1, optionsCard.ClientSize.Width - optionsCard.Padding.Horizontal);
                colorButtonRow.Width = wrappedWidth;
                valueRow.Width = wrappedWidth;
            };

            // The preview card keeps a minimum height of 192 and its panel 128, so the painted
            // sample keeps room even in a small dialog.
            var previewCard = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Height = 192,
                MinimumSize = new Size(0, 192),
                Padding = new Padding(14),
                Margin = Padding.Empty
            };
            previewCard.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            previewCard.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            contentLayout.Controls.Add(previewCard, 0, 4);

            _previewLabel = new Label
            {
                Text = "Preview",
                AutoSize = true,
                Font = new Font(SystemFonts.MessageBoxFont.FontFamily, 9.5F, FontStyle.Bold),
                Margin = new Padding(0, 0, 0, 8)
            };
            previewCard.Controls.Add(_previewLabel, 0, 0);

            _previewPanel = new Panel
            {
                Dock = DockStyle.Fill,
                MinimumSize = new Size(0, 128),
                Margin = Padding.Empty
            };
            _previewPanel.Paint += PreviewPanel_Paint;
            previewCard.Controls.Add(_previewPanel, 0, 1);

            // Right-to-left flow places the first-added Save button at the far right with Cancel
            // to its left, and wraps them onto another line if the window is narrow.
            var buttonPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                WrapContents = true,
                FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(0, 8, 0, 0),
                Margin = new Padding(0, 12, 0, 0)
            };
            layout.Controls.Add(buttonPanel, 0, 1);

            // DialogResult.OK on this button closes the modal dialog with OK when clicked; the
            // caller then reads the public properties.
            _saveButton = new Button
            {
                Text = _isStandaloneNoteBox ? "Create Note" : "Save Note",
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                DialogResult = DialogResult.OK,
                MinimumSize = GetButtonMinimumSize(_isStandaloneNoteBox ? "Create Note" : "Save Note"),
                Padding = new Padding(14, 6, 14, 6)
            };
            buttonPanel.Controls.Add(_saveButton);

            _cancelButton = new Button
            {
                Text = "Cancel",
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                DialogResult = DialogResult.Cancel,
                MinimumSize = GetButtonMinimumSize("Cancel"),
                Padding = new Padding(14, 6, 14, 6)
            };
            buttonPanel.Controls.Add(_cancelButton);

            // Enter outside the multiline text box and the template combo presses Save, and Escape
            // presses Cancel.
            AcceptButton = _saveButton;
            CancelButton = _cancelButton;

            // Theming runs only after every control exists, because ApplyTheme walks the whole
            // control tree and sets named labels directly. LoadTemplates then fills the combo from
            // settings, and the Layout handler keeps the label wrap widths tracking the client
            // width.
            ApplyTheme(false);
            RefreshSwatchButtons();
            LoadTemplates();
            UpdateWrappingWidths();
            Layout += (s, e) =>
            {
                UpdateWrappingWidths();
            };
            // Fitting to the working area waits for Shown, when the handle exists and
            // GetSafeWorkingArea can use the owner's or this form's own monitor.
            Shown += (s, e) =>
            {
                EnsureWindowFitsWorkingArea();
            };
            DialogWindowStateManager.Attach(this, null);
        }

        /// <summary>
        /// Gets the settings for the NoteEditorForm note.
        /// </summary>
        public string NoteText => _textBox.Text;

        /// <summary>
        /// Gets whether the NoteEditorForm note.
        /// </summary>
        public bool ShowNoteOnImage => _isStandaloneNoteBox || _showCheckbox.Checked;

        /// <summary>
        /// Gets the settings for the NoteEditorForm note.
        /// </summary>
        public Color NoteTextColor => _noteTextColor;

        /// <summary>
        /// Gets the settings for the NoteEditorForm background.
        /// </summary>
        public Color NoteBackgroundColor => _noteBackgroundColor;

        /// <summary>
        /// Gets the settings for the NoteEditorForm font.
        /// </summary>
        public float NoteFontSize => (float)_fontSizeUpDown.Value;

        /// <summary>
        /// Applies the requested theme.
        /// </summary>
        public void ApplyTheme(bool useDark, Color? customBackColor = null)
        {
            // The palette fields set here are read later by ApplyThemeToControl, the owner-drawn
            // combo, the preview painter and the template-name prompt, so they are assigned before
            // the control pass below. A customBackColor replaces only the base background;
            // surfaces, inputs, text and borders still follow useDark.
            _useDarkTheme = useDark;
            _baseBackColor = customBackColor ?? (useDark ? ColorTranslator.FromHtml("#212121") : Color.FromArgb(248, 249, 251));
            _surfaceColor = useDark ? ColorTranslator.FromHtml("#2b2f34") : Color.White;
            _inputColor = useDark ? Color.FromArgb(35, 39, 44) : Color.White;
            _foregroundColor = useDark ? Color.WhiteSmoke : ColorTranslator.FromHtml("#16202a");
            _mutedTextColor = useDark ? ColorTranslator.FromHtml("#c6ccd3") : ColorTranslator.FromHtml("#5c6673");
            _borderColor = useDark ? ColorTranslator.FromHtml("#474c55") : ColorTranslator.FromHtml("#d7dde5");

            BackColor = _baseBackColor;
            ForeColor = _foregroundColor;
            // The recursive pass colors every control by type, labels and swatch buttons included,
            // so the lines after it must follow: labels get the foreground or muted color by role,
            // and RefreshSwatchButtons restores the swatch colors that the generic Button styling
            // has just overwritten.
            foreach (Control control in Controls)
            {
                ApplyThemeToControl(control);
            }

            _titleLabel.ForeColor = _foregroundColor;
            _subtitleLabel.ForeColor = _mutedTextColor;
            _textLabel.ForeColor = _foregroundColor;
            _templateLabel.ForeColor = _foregroundColor;
            _templateHintLabel.ForeColor = _mutedTextColor;
            _previewLabel.ForeColor = _foregroundColor;
            _opacityLabel.ForeColor = _foregroundColor;
            _textBox.ForeColor = _foregroundColor;
            _textBox.BackColor = _inputColor;
            RefreshSwatchButtons();
            // The preview panel and the combo items are painted by code from the palette fields,
            // so they need an explicit repaint to show the new theme.
            _previewPanel.Invalidate();
            _templateComboBox.Invalidate();
        }

        /// <summary>
        /// Handles ApplyThemeToControl for the NoteEditorForm form.
        /// </summary>
        private void ApplyThemeToControl(Control control)
        {
            if (control == null)
            {
                return;
            }

            // The text box frame and preview panel are Panels, so they are tested first; otherwise
            // the Panel branch would give them the surface color instead of the input color.
            // TableLayoutPanel and FlowLayoutPanel derive from Panel, so that branch covers them
            // anyway.
            if (ReferenceEquals(control, _textBoxFrame) || ReferenceEquals(control, _previewPanel))
            {
                control.BackColor = _inputColor;
            }
            else if (control is TableLayoutPanel || control is FlowLayoutPanel || control is Panel)
            {
                control.BackColor = _surfaceColor;
            }
            else if (control is ComboBox comboBox)
            {
                comboBox.BackColor = _inputColor;
                comboBox.ForeColor = _foregroundColor;
                comboBox.FlatStyle = FlatStyle.Flat;
            }
            else if (control is TextBox || control is NumericUpDown || control is CheckBox)
            {
                control.BackColor = _inputColor;
                control.ForeColor = _foregroundColor;
            }
            else if (control is Button button)
            {
                // The Save Note button is the only button filled with the note accent color and a
                // contrasting text color; every other button, swatches included, gets the input
                // color with a border in the border color.
                var isSaveButton = ReferenceEquals(button, _saveButton);
                button.FlatStyle = FlatStyle.Flat;
                button.FlatAppearance.BorderSize = 1;
                button.FlatAppearance.BorderColor = isSaveButton ? SnipColors.Note : _borderColor;
                button.BackColor = isSaveButton ? SnipColors.Note : _inputColor;
                button.ForeColor = isSaveButton ? Utils.GetContrastColor(SnipColors.Note) : _foregroundColor;
            }
            else
            {
                // Remaining controls, labels included, take the base background and foreground;
                // ApplyTheme recolors the named labels afterwards.
                control.BackColor = _baseBackColor;
                control.ForeColor = _foregroundColor;
            }

            // Recursion runs after every branch, so children of containers and of composite
            // controls such as NumericUpDown are themed too.
            foreach (Control child in control.Controls)
            {
                ApplyThemeToControl(child);
            }
        }

        /// <summary>
        /// Creates SwatchButton object.
        /// </summary>
        private Button CreateSwatchButton(string text)
        {
            // Turning off the visual-style background lets the BackColor set by StyleSwatchButton
            // actually show on the button.
            return new Button
            {
                Text = text,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                MinimumSize = GetButtonMinimumSize(text),
                UseVisualStyleBackColor = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Padding = new Padding(10, 4, 10, 4),
                Margin = new Padding(0, 0, 10, 0)
            };
        }

        /// <summary>
        /// Updates wrapping widths and related UI state.
        /// </summary>
        private void UpdateWrappingWidths()
        {
            // Wrapping labels get the client width minus 96 but never less than 320: a 700-pixel
            // client gives 604, and anything under 416 gives 320.
            var available = Math.Max(320, ClientSize.Width - 96);
            _subtitleLabel.MaximumSize = new Size(available, 0);
            _templateHintLabel.MaximumSize = new Size(available, 0);
        }

        /// <summary>
        /// Gets button minimum size.
        /// </summary>
        private static Size GetButtonMinimumSize(string text)
        {
            // A button's minimum is its single-line measured text plus 34 wide and plus 14 high,
            // but at least 92 by 34; text measuring 70 by 16 yields 104 by 34. Null text is
            // measured as empty.
            var textSize = TextRenderer.MeasureText(
                text ?? string.Empty,
                SystemFonts.MessageBoxFont,
                Size.Empty,
                TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);

            return new Size(
                Math.Max(92, textSize.Width + 34),
                Math.Max(34, textSize.Height + 14));
        }

        /// <summary>
        /// Gets combo box item height.
        /// </summary>
        private static int GetComboBoxItemHeight(Font font)
        {
            // Measuring "Ag" covers a capital's height and a descender, so the item fits the
            // font's full line; the result is never below 34, so a 19-pixel measurement still
            // gives 34 and a 24-pixel one gives 38.
            var textSize = TextRenderer.MeasureText(
                "Ag",
                font,
                Size.Empty,
                TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);

            return Math.Max(34, textSize.Height + 14);
        }

        /// <summary>
        /// Gets responsive minimum size.
        /// </summary>
        private static Size GetResponsiveMinimumSize()
        {
            // Width is the working width minus 80 held between 480 and 580, and height the working
            // height minus 80 held between 460 and 620; a 1920 by 1040 working area gives 580 by
            // 620.
            var workingArea = GetSafeWorkingArea();
            return new Size(
                Math.Min(580, Math.Max(480, workingArea.Width - 80)),
                Math.Min(620, Math.Max(460, workingArea.Height - 80)));
        }

        /// <summary>
        /// Gets responsive client size.
        /// </summary>
        private static Size GetResponsiveClientSize()
        {
            // The same scheme with bounds 600 to 700 and 820 to 920, so a 1920 by 1040 working
            // area gives 700 by 920. On a short screen the window can still be taller than the
            // working area, which the Shown handler corrects by shrinking.
            var workingArea = GetSafeWorkingArea();
            return new Size(
                Math.Min(700, Math.Max(600, workingArea.Width - 120)),
                Math.Min(920, Math.Max(820, workingArea.Height - 90)));
        }

        /// <summary>
        /// Gets template name minimum size.
        /// </summary>
        private static Size GetTemplateNameMinimumSize()
        {
            // Minimum size for the template-name prompt: working size minus 80, held between 320
            // and 380 wide and 160 and 180 high.
            var workingArea = GetSafeWorkingArea();
            return new Size(
                Math.Min(380, Math.Max(320, workingArea.Width - 80)),
                Math.Min(180, Math.Max(160, workingArea.Height - 80)));
        }

        /// <summary>
        /// Gets template name client size.
        /// </summary>
        private static Size GetTemplateNameClientSize()
        {
            // Initial client size for the template-name prompt: working size minus 120, held
            // between 420 and 520 wide and 180 and 200 high; a 1920 by 1040 area gives 520 by 200.
            var workingArea = GetSafeWorkingArea();
            return new Size(
                Math.Min(520, Math.Max(420, workingArea.Width - 120)),
                Math.Min(200, Math.Max(180, workingArea.Height - 120)));
        }

        /// <summary>
        /// Handles EnsureWindowFitsWorkingArea for the NoteEditorForm form.
        /// </summary>
        private void EnsureWindowFitsWorkingArea()
        {
            EnsureFormFitsWorkingArea(this);
        }

        /// <summary>
        /// Ensures a dialog stays inside its visible monitor working area.
        /// </summary>
        private static void EnsureFormFitsWorkingArea(Form form)
        {
            if (form == null)
            {
                return;
            }

            // Each dimension is cut to the working area minus a 24-pixel margin but never below
            // MinimumSize, which wins when they conflict; the form is then centered, with a zero
            // offset when still larger than the area. A 1920 by 728 area at the origin and a 716
            // by 960 form give 716 by 704 placed at 602, 12.
            var workingArea = GetSafeWorkingArea(form);
            form.Size = new Size(
                Math.Max(form.MinimumSize.Width, Math.Min(form.Width, workingArea.Width - 24)),
                Math.Max(form.MinimumSize.Height, Math.Min(form.Height, workingArea.Height - 24)));
            form.Location = new Point(
                workingArea.Left + Math.Max(0, (workingArea.Width - form.Width) / 2),
                workingArea.Top + Math.Max(0, (workingArea.Height - form.Height) / 2));
        }

        /// <summary>
        /// Gets safe working area.
        /// </summary>
        private static Rectangle GetSafeWorkingArea(Form form = null)
        {
            // The monitor is looked up in order: the owner's screen if an undisposed owner exists,
            // the form's own screen once its handle exists, the primary screen, and finally a
            // fixed 1024 by 768 rectangle. Exceptions at each step are swallowed so sizing still
            // gets a rectangle. Called with no form, as by the static size helpers, it starts at
            // the primary screen.
            try
            {
                if (form?.Owner != null && !form.Owner.IsDisposed)
                {
                    return Screen.FromControl(form.Owner).WorkingArea;
                }
            }
            catch
            {
            }

            try
            {
                if (form != null && form.IsHandleCreated)
                {
                    return Screen.FromControl(form).WorkingArea;
                }
            }
            catch
            {
            }

            try
            {
                return Screen.PrimaryScreen.WorkingArea;
            }
            catch
            {
                return new Rectangle(0, 0, 1024, 768);
            }
        }

        /// <summary>
        /// Handles ChooseTextColor for the NoteEditorForm form.
        /// </summary>
        private void ChooseTextColor()
        {
            // The color dialog is disposed by the using block; a cancelled dialog leaves the
            // current text color untouched.
            using (var dialog = new ColorDialog())
            {
                dialog.Color = _noteTextColor;
                dialog.FullOpen = true;
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                _noteTextColor = dialog.Color;
                RefreshSwatchButtons();
                _previewPanel.Invalidate();
            }
        }

        /// <summary>
        /// Handles ChooseBackgroundColor for the NoteEditorForm form.
        /// </summary>
        private void ChooseBackgroundColor()
        {
            using (var dialog = new ColorDialog())
            {
                // The dialog receives only the RGB channels, and the picked color is recombined
                // with the current alpha, so choosing a new background hue keeps the opacity set
                // in the numeric field.
                dialog.Color = Color.FromArgb(_noteBackgroundColor.R, _noteBackgroundColor.G, _noteBackgroundColor.B);
                dialog.FullOpen = true;
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                _noteBackgroundColor = Utils.WithAlpha(dialog.Color, _noteBackgroundColor.A);
                RefreshSwatchButtons();
                _previewPanel.Invalidate();
            }
        }

        /// <summary>
        /// Handles UpdateBackgroundOpacity for the NoteEditorForm form.
        /// </summary>
        private void UpdateBackgroundOpacity()
        {
            // Only the alpha changes here: the percent is converted with
            // Utils.OpacityPercentToAlpha and combined with the current RGB, then the swatch and
            // preview are refreshed.
            _noteBackgroundColor = Utils.WithAlpha(_noteBackgroundColor, Utils.OpacityPercentToAlpha(_opacityUpDown.Value));
            RefreshSwatchButtons();
            _previewPanel.Invalidate();
        }

        /// <summary>
        /// Refreshes SwatchButtons state.
        /// </summary>
        private void RefreshSwatchButtons()
        {
            StyleSwatchButton(_textColorButton, _noteTextColor);
            StyleSwatchButton(_backgroundColorButton, _noteBackgroundColor);
        }

        /// <summary>
        /// Handles LoadTemplates for the NoteEditorForm form.
        /// </summary>
        private void LoadTemplates()
        {
            // Both the list and the combo items are cleared and rebuilt from settings in the same
            // order, so combo item positions line up with _templates; int.MaxValue lifts the count
            // limit.
            _templates.Clear();
            _templateComboBox.Items.Clear();

            _templates.AddRange(GetSavedTemplates(int.MaxValue));
            foreach (var template in _templates)
            {
                _templateComboBox.Items.Add(template.Name);
            }

            UpdateTemplateButtonStates();
        }

        /// <summary>
        /// Gets the settings for the SavedTemplates.
        /// </summary>
        internal static List<NoteTemplatePreset> GetSavedTemplates(int maxCount)
        {
            // A non-positive maxCount returns an empty list without reading the settings.
            var results = new List<NoteTemplatePreset>();
            if (maxCount <= 0)
            {
                return results;
            }

            // Templates are kept as one JSON array string in the user settings; a blank value
            // means none are saved.
            var json = ExcelAddIn1.Properties.Settings.Default.NoteTemplatesJson;
            if (!string.IsNullOrWhiteSpace(json))
            {
                try
                {
                    // Any deserialization or processing exception is swallowed, returning whatever
                    // results were gathered before it, so unreadable JSON behaves like an empty
                    // store.
                    var list = JsonSerializer.Deserialize<List<NoteTemplatePreset>>(json);
                    if (list != null)
                    {
                        // Entries that are null or have a blank name are dropped; names equal
                        // after trimming, ignoring case, collapse to the last such entry in the
                        // array, so "Bug" followed by "bug " keeps the second. The survivors are
                        // ordered by their stored name ignoring case and capped at maxCount.
                        foreach (var template in list
                            .Where(t => t != null && !string.IsNullOrWhiteSpace(t.Name))
                            .GroupBy(t => t.Name.Trim(), StringComparer.OrdinalIgnoreCase)
                            .Select(g => g.Last())
                            .OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
                            .Take(maxCount))
                        {
                            // Each result is a new preset carrying the trimmed name, so lookups
                            // elsewhere compare against trimmed names.
                            results.Add(new NoteTemplatePreset
                            {
                                Name = template.Name.Trim(),
                                NoteText = template.NoteText,
                                ShowNoteOnImage = template.ShowNoteOnImage,
                                NoteTextColor = template.NoteTextColor,
                                NoteBackgroundColor = template.NoteBackgroundColor,
                                NoteFontSize = template.NoteFontSize
                            });
                        }
                    }
                }
                catch
                {
                }
            }

            return results;
        }

        /// <summary>
        /// Handles SaveTemplates for the NoteEditorForm form.
        /// </summary>
        private bool SaveTemplates()
        {
            try
            {
                // The whole in-memory list is serialized and the settings saved, replacing
                // everything stored before. On an exception the user sees a warning and false is
                // returned, so callers stop before reloading the list from settings.
                ExcelAddIn1.Properties.Settings.Default.NoteTemplatesJson = JsonSerializer.Serialize(_templates);
                ExcelAddIn1.Properties.Settings.Default.Save();
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"Unable to save note templates: {ex.Message}", "Note Templates", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
        }

        /// <summary>
        /// Updates the template button states.
        /// </summary>
        private void UpdateTemplateButtonStates()
        {
            // Save stays enabled at all times because it can prompt for a name; Apply and Delete
            // are enabled only when the trimmed combo text matches a saved name, ignoring case.
            var typedName = GetTemplateNameInput();
            var selectedTemplate = FindTemplate(typedName);
            _saveTemplateButton.Enabled = true;
            _applyTemplateButton.Enabled = selectedTemplate != null;
            _deleteTemplateButton.Enabled = selectedTemplate != null;
        }

        /// <summary>
        /// Gets input value state for the TemplateName UI control.
        /// </summary>
        private string GetTemplateNameInput()
        {
            return (_templateComboBox.Text ?? string.Empty).Trim();
        }

        /// <summary>
        /// Handles TemplateComboBox KeyDown for the NoteEditorForm form.
        /// </summary>
        private void TemplateComboBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Return while the list is open is left to the combo so it can pick the highlighted
            // item. Otherwise the key is consumed and suppressed; a typed name matching a saved
            // template applies it, and any other text saves the current settings as a template,
            // prompting for a name when the text is blank.
            if (e == null || e.KeyCode != Keys.Return || _templateComboBox.DroppedDown)
            {
                return;
            }

            e.Handled = true;
            e.SuppressKeyPress = true;

            if (FindTemplate(GetTemplateNameInput()) != null)
            {
                ApplySelectedTemplate();
                return;
            }

            SaveCurrentTemplate();
        }

        /// <summary>
        /// Handles TemplateComboBox DrawItem for the NoteEditorForm form.
        /// </summary>
        private void TemplateComboBox_DrawItem(object sender, DrawItemEventArgs e)
        {
            // A negative index arrives when there is no item to draw, and then nothing is painted.
            if (e.Index < 0)
            {
                return;
            }

            // Selected items use the note accent with a contrasting text color; the others use the
            // input palette, falling back to the form's own colors while the palette fields are
            // still Color.Empty.
            var isSelected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
            var background = isSelected
                ? SnipColors.Note
                : (_inputColor == Color.Empty ? BackColor : _inputColor);
            var foreground = isSelected
                ? Utils.GetContrastColor(SnipColors.Note)
                : (_foregroundColor == Color.Empty ? ForeColor : _foregroundColor);

            using (var backgroundBrush = new SolidBrush(background))
            {
                e.Graphics.FillRectangle(backgroundBrush, e.Bounds);
            }

            var text = Convert.ToString(_templateComboBox.Items[e.Index]) ?? string.Empty;
            // Text is inset 8 pixels on each side with the width kept at least 1; NoPrefix shows
            // an ampersand in a name literally, and EndEllipsis shortens long names.
            var textBounds = new Rectangle(
                e.Bounds.Left + 8,
                e.Bounds.Top,
                Math.Max(1, e.Bounds.Width - 16),
                e.Bounds.Height);
            TextRenderer.DrawText(
                e.Graphics,
                text,
                e.Font ?? _templateComboBox.Font,
                textBounds,
                foreground,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);

            if ((e.State & DrawItemState.Focus) == DrawItemState.Focus)
            {
                e.DrawFocusRectangle();
            }
        }

        /// <summary>
        /// Finds a value for the Template.
        /// </summary>
        private NoteTemplatePreset FindTemplate(string name)
        {
            // Blank names never match. The query is trimmed and compared ignoring case against the
            // stored names, which are already trimmed; the first match in list order wins.
            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            return _templates.FirstOrDefault(t => string.Equals(t.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Selects SelectTemplate UI state.
        /// </summary>
        private void SelectTemplate(string name)
        {
            var normalized = (name ?? string.Empty).Trim();
            // Clearing the selection first means a name missing from the list leaves nothing
            // selected; the loop then selects the first item whose text equals the trimmed name
            // ignoring case.
            _templateComboBox.SelectedIndex = -1;
            for (var i = 0; i < _templateComboBox.Items.Count; i++)
            {
                if (string.Equals(Convert.ToString(_templateComboBox.Items[i]), normalized, StringComparison.OrdinalIgnoreCase))
                {
                    _templateComboBox.SelectedIndex = i;
                    break;
                }
            }

            // With no matching item, the name is placed in the editable text so it stays visible
            // and still drives the button states.
            if (_templateComboBox.SelectedIndex < 0)
            {
                _templateComboBox.Text = normalized;
            }

            UpdateTemplateButtonStates();
        }

        /// <summary>
        /// Captures CurrentTemplate state for later restoration.
        /// </summary>
        private NoteTemplatePreset CaptureCurrentTemplate(string name)
        {
            // Colors are stored as hex strings through Utils.ToHex, and a standalone note box
            // always records ShowNoteOnImage as true whatever its hidden checkbox holds.
            return new NoteTemplatePreset
            {
                Name = (name ?? string.Empty).Trim(),
                NoteText = _textBox.Text ?? string.Empty,
                ShowNoteOnImage = _isStandaloneNoteBox || _showCheckbox.Checked,
                NoteTextColor = Utils.ToHex(_noteTextColor),
                NoteBackgroundColor = Utils.ToHex(_noteBackgroundColor),
                NoteFontSize = (float)_fontSizeUpDown.Value
            };
        }

        /// <summary>
        /// Gets suggested template name.
        /// </summary>
        private string GetSuggestedTemplateName()
        {
            // The suggestion is the first line that is not blank after trimming, cut to 60
            // characters and trimmed again at the end; a note whose first line is "  Check totals"
            // suggests "Check totals", and empty text suggests an empty string.
            var firstLine = (_textBox.Text ?? string.Empty)
                .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(line => (line ?? string.Empty).Trim())
                .FirstOrDefault(line => line.Length > 0) ?? string.Empty;

            if (firstLine.Length > 60)
            {
                firstLine = firstLine.Substring(0, 60).TrimEnd();
            }

            return firstLine;
        }

        /// <summary>
        /// Prompts for the TemplateName and returns the response.
        /// </summary>
        private string PromptForTemplateName(string initialName)
        {
            // The prompt is a plain Form built in code and disposed by the using block; it returns
            // the trimmed name on OK and null on Cancel or when closed.
            using (var dialog = new Form())
            {
                dialog.Text = "Save Note Template";
                dialog.FormBorderStyle = FormBorderStyle.Sizable;
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.MaximizeBox = false;
                dialog.MinimizeBox = false;
                dialog.ShowInTaskbar = false;
                dialog.AutoScaleMode = AutoScaleMode.Dpi;
                dialog.Font = SystemFonts.MessageBoxFont;
                dialog.MinimumSize = GetTemplateNameMinimumSize();
                dialog.ClientSize = GetTemplateNameClientSize();
                WindowIconHelper.Apply(dialog);

                var layout = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    ColumnCount = 1,
                    RowCount = 4,
                    Padding = new Padding(14)
                };
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                dialog.Controls.Add(layout);

                var label = new Label
                {
                    Text = "Enter a name for this note template.",
                    AutoSize = true,
                    Margin = new Padding(0, 0, 0, 8)
                };
                layout.Controls.Add(label, 0, 0);

                var nameTextBox = new TextBox
                {
                    Dock = DockStyle.Top,
                    Text = (initialName ?? string.Empty).Trim(),
                    Margin = new Padding(0, 0, 0, 12)
                };
                layout.Controls.Add(nameTextBox, 0, 1);

                var buttonPanel = new FlowLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    AutoSize = true,
                    WrapContents = true,
                    FlowDirection = FlowDirection.RightToLeft,
                    Margin = Padding.Empty
                };
                // An empty filling panel takes the percent-height row so the buttons sit at the
                // bottom of the resizable prompt.
                layout.Controls.Add(new Panel { Dock = DockStyle.Fill }, 0, 2);
                layout.Controls.Add(buttonPanel, 0, 3);

                var saveButton = new Button
                {
                    Text = "Save",
                    AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    DialogResult = DialogResult.OK,
                    MinimumSize = GetButtonMinimumSize("Save"),
                    Padding = new Padding(14, 6, 14, 6)
                };
                buttonPanel.Controls.Add(saveButton);

                var cancelButton = new Button
                {
                    Text = "Cancel",
                    AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    DialogResult = DialogResult.Cancel,
                    MinimumSize = GetButtonMinimumSize("Cancel"),
                    Padding = new Padding(14, 6, 14, 6)
                };
                buttonPanel.Controls.Add(cancelButton);

                dialog.AcceptButton = saveButton;
                dialog.CancelButton = cancelButton;

                // Only the dark theme recolors the prompt; in the light theme it keeps the system
                // default colors. Its Save button copies the main dialog's accent styling.
                if (_useDarkTheme)
                {
                    dialog.BackColor = _baseBackColor;
                    dialog.ForeColor = _foregroundColor;
                    layout.BackColor = _surfaceColor;
                    layout.ForeColor = _foregroundColor;
                    label.ForeColor = _foregroundColor;
                    nameTextBox.BackColor = _inputColor;
                    nameTextBox.ForeColor = _foregroundColor;

                    foreach (var button in new[] { saveButton, cancelButton })
                    {
                        var isSaveButton = ReferenceEquals(button, saveButton);
                        button.FlatStyle = FlatStyle.Flat;
                        button.FlatAppearance.BorderSize = 1;
                        button.FlatAppearance.BorderColor = isSaveButton ? SnipColors.Note : _borderColor;
                        button.BackColor = isSaveButton ? SnipColors.Note : _inputColor;
                        button.ForeColor = isSaveButton ? Utils.GetContrastColor(SnipColors.Note) : _foregroundColor;
                    }
                }

                // Once shown, the prompt is fitted to its working area and the name field is
                // focused with its text selected, so typing replaces the suggestion.
                dialog.Shown += (s, e) =>
                {
                    EnsureFormFitsWorkingArea(dialog);
                    nameTextBox.Focus();
                    nameTextBox.SelectAll();
                };
                DialogWindowStateManager.Attach(dialog, "NoteEditorForm.SaveTemplateName");

                // The name is read after ShowDialog returns but before the using block disposes
                // the prompt.
                return dialog.ShowDialog(this) == DialogResult.OK
                    ? nameTextBox.Text.Trim()
                    : null;
            }
        }

        /// <summary>
        /// Saves the CurrentTemplate.
        /// </summary>
        private void SaveCurrentTemplate()
        {
            // The typed combo text names the template; when it is blank the user is prompted with
            // a suggestion from the note's first line, and an empty or cancelled prompt ends the
            // save with focus back in the combo.
            var name = GetTemplateNameInput();
            if (string.IsNullOrWhiteSpace(name))
            {
                name = PromptForTemplateName(GetSuggestedTemplateName());
                if (string.IsNullOrWhiteSpace(name))
                {
                    _templateComboBox.Focus();
                    return;
                }
            }

            // A name matching an existing template ignoring case needs confirmation; on Yes the
            // old entry is removed, so typing "BUG" over "Bug" replaces it and stores the new
            // casing.
            var existing = FindTemplate(name);
            if (existing != null)
            {
                if (MessageBox.Show(
                    this,
                    $"Overwrite the existing template '{existing.Name}'?",
                    "Note Templates",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    return;
                }

                _templates.Remove(existing);
            }

            // The new snapshot is added and the list sorted by name ignoring case before writing.
            // After a successful write the list is reloaded from settings, which reapplies the
            // stored filtering, and the saved name is reselected so Apply and Delete become
            // available.
            _templates.Add(CaptureCurrentTemplate(name));
            _templates.Sort((a, b) => StringComparer.OrdinalIgnoreCase.Compare(a?.Name, b?.Name));
            if (!SaveTemplates())
            {
                return;
            }

            LoadTemplates();
            SelectTemplate(name);
        }

        /// <summary>
        /// Applies the SelectedTemplate.
        /// </summary>
        private void ApplySelectedTemplate()
        {
            // Only a template matching the current combo text is applied; otherwise an information
            // box explains and nothing changes.
            var name = GetTemplateNameInput();
            var template = FindTemplate(name);
            if (template == null)
            {
                MessageBox.Show(this, "Select a saved template to apply.", "Note Templates", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Setting the text raises TextChanged, which repaints the preview. The show-on-image
            // flag is left alone for a standalone note box, whose checkbox is hidden.
            _textBox.Text = template.NoteText ?? string.Empty;
            if (!_isStandaloneNoteBox)
            {
                _showCheckbox.Checked = template.ShowNoteOnImage;
            }

            // A missing or unparsable hex color falls back to the default note color instead of
            // failing.
            if (!Utils.TryParseHex(template.NoteTextColor, out var textColor))
            {
                textColor = Utils.DefaultNoteTextColor;
            }
            _noteTextColor = textColor;

            if (!Utils.TryParseHex(template.NoteBackgroundColor, out var backgroundColor))
            {
                backgroundColor = Utils.DefaultNoteBackgroundColor;
            }
            // The background color must be assigned before the opacity field is updated below:
            // changing that field's value raises UpdateBackgroundOpacity, which combines the new
            // percentage with whatever _noteBackgroundColor holds at that moment.
            _noteBackgroundColor = backgroundColor;

            // A non-positive stored size becomes 12, and the result is clamped to the field's
            // range of 6 to 24, so a stored 30 shows as 24 and a stored 4 as 6. Opacity is clamped
            // the same way to 0 to 100.
            var fontSize = template.NoteFontSize > 0 ? template.NoteFontSize : 12.0F;
            var decimalFontSize = (decimal)fontSize;
            _fontSizeUpDown.Value = Math.Max(_fontSizeUpDown.Minimum, Math.Min(_fontSizeUpDown.Maximum, decimalFontSize));
            _opacityUpDown.Value = Math.Max(_opacityUpDown.Minimum, Math.Min(_opacityUpDown.Maximum, Utils.AlphaToOpacityPercent(_noteBackgroundColor.A)));

            RefreshSwatchButtons();
            _previewPanel.Invalidate();
        }

        /// <summary>
        /// Deletes the SelectedTemplate.
        /// </summary>
        private void DeleteSelectedTemplate()
        {
            // Deletion needs a name matching a saved template and a Yes confirmation; the entry is
            // removed, the list written and reloaded from settings, and the combo text cleared so
            // the buttons return to their no-match state.
            var name = GetTemplateNameInput();
            var template = FindTemplate(name);
            if (template == null)
            {
                MessageBox.Show(this, "Select a saved template to delete.", "Note Templates", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (MessageBox.Show(
                this,
                $"Delete the template '{template.Name}'?",
                "Note Templates",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }

            _templates.Remove(template);
            if (!SaveTemplates())
            {
                return;
            }

            LoadTemplates();
            _templateComboBox.Text = string.Empty;
            UpdateTemplateButtonStates();
        }

        /// <summary>
        /// Handles StyleSwatchButton for the NoteEditorForm form.
        /// </summary>
        private static void StyleSwatchButton(Button button, Color color)
        {
            if (button == null)
            {
                return;
            }

            // Alpha is dropped so the swatch shows the pure hue even at low opacity, and the label
            // text takes a contrasting color computed from that opaque color.
            var opaque = Color.FromArgb(255, color.R, color.G, color.B);
            button.BackColor = opaque;
            button.ForeColor = Utils.GetContrastColor(opaque);
        }

        /// <summary>
        /// Paints the PreviewPanel surface.
        /// </summary>
        private void PreviewPanel_Paint(object sender, PaintEventArgs e)
        {
            // The panel is cleared to the input color first, so a translucent note background is
            // drawn over that color rather than over the previous frame.
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            e.Graphics.Clear(_inputColor);

            // The note card is inset 18 pixels horizontally and 14 vertically; when the panel is
            // too small for that, only the cleared background is drawn.
            var previewBounds = Rectangle.Inflate(_previewPanel.ClientRectangle, -18, -14);
            if (previewBounds.Width <= 0 || previewBounds.Height <= 0)
            {
                return;
            }

            var roundedBounds = new Rectangle(previewBounds.X, previewBounds.Y, previewBounds.Width, previewBounds.Height);
            // A square-cornered shadow offset 2 pixels right and down is drawn first, a little
            // darker in the dark theme (alpha 40 against 26), so the card looks raised.
            using (var shadowBrush = new SolidBrush(Color.FromArgb(_useDarkTheme ? 40 : 26, 0, 0, 0)))
            {
                var shadowBounds = roundedBounds;
                shadowBounds.Offset(2, 2);
                e.Graphics.FillRectangle(shadowBrush, shadowBounds);
            }

            using (var path = CreateRoundedRectanglePath(roundedBounds, 10))
            using (var backgroundBrush = new SolidBrush(_noteBackgroundColor))
            using (var outlinePen = new Pen(Color.FromArgb(220, SnipColors.Note), 2f))
            using (var stripeBrush = new SolidBrush(SnipColors.Note))
            {
                // The card is filled with the chosen note background, outlined in the note accent
                // at alpha 220, and given a left stripe 6 pixels wide, or the card's width if that
                // is narrower.
                e.Graphics.FillPath(backgroundBrush, path);
                e.Graphics.DrawPath(outlinePen, path);

                var stripeBounds = new Rectangle(roundedBounds.Left, roundedBounds.Top, Math.Min(6, roundedBounds.Width), roundedBounds.Height);
                e.Graphics.FillRectangle(stripeBrush, stripeBounds);
            }

            // With blank note text a placeholder is shown in the muted color at alpha 190;
            // otherwise the real text is drawn in the chosen text color.
            var previewText = string.IsNullOrWhiteSpace(_textBox.Text)
                ? (_isStandaloneNoteBox ? "Your note will appear inside the selected box." : "Reviewer note preview")
                : _textBox.Text;

            // Text sits 14 pixels in from the card sides and 12 from top and bottom, uses the font
            // size from the numeric field, wraps at words and ends with an ellipsis when it
            // overflows; the font is disposed after drawing.
            var textBounds = Rectangle.Inflate(roundedBounds, -14, -12);
            using (var previewFont = new Font(SystemFonts.MessageBoxFont.FontFamily, (float)_fontSizeUpDown.Value, FontStyle.Regular))
            {
                TextRenderer.DrawText(
                    e.Graphics,
                    previewText,
                    previewFont,
                    textBounds,
                    string.IsNullOrWhiteSpace(_textBox.Text) ? Color.FromArgb(190, _mutedTextColor) : _noteTextColor,
                    TextFormatFlags.Left | TextFormatFlags.Top | TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding | TextFormatFlags.TextBoxControl);
            }
        }

        /// <summary>
        /// Creates RoundedRectanglePath object.
        /// </summary>
        private static GraphicsPath CreateRoundedRectanglePath(Rectangle rect, int radius)
        {
            var path = new GraphicsPath();
            // The arc diameter is twice the radius, but the radius is limited to half the width
            // and half the height and kept at least 1; a 200 by 100 rectangle with radius 10 gets
            // 20, and a 12 by 8 one gets 8.
            var diameter = Math.Max(1, Math.Min(radius, Math.Min(rect.Width / 2, rect.Height / 2))) * 2;
            var arc = new Rectangle(rect.X, rect.Y, diameter, diameter);

            // Corners are added clockwise from the top-left arc at 180 degrees, then top-right at
            // 270, bottom-right at 0 and bottom-left at 90; GraphicsPath joins consecutive arcs
            // with straight edges and CloseFigure adds the last edge. The caller owns and disposes
            // the path.
            path.AddArc(arc, 180, 90);
            arc.X = rect.Right - diameter;
            path.AddArc(arc, 270, 90);
            arc.Y = rect.Bottom - diameter;
            path.AddArc(arc, 0, 90);
            arc.X = rect.Left;
            path.AddArc(arc, 90, 90);
            path.CloseFigure();

            return path;
        }

        /// <summary>
        /// Provides the NoteTemplatePreset behavior for ExcelAddIn1.
        /// </summary>
        internal sealed class NoteTemplatePreset
        {
            /// <summary>
            /// Gets or sets the display name for the template.
            /// </summary>
            public string Name { get; set; }

            /// <summary>
            /// Gets or sets the saved note text.
            /// </summary>
            public string NoteText { get; set; }

            /// <summary>
            /// Gets or sets whether the note should be shown on the image.
            /// </summary>
            public bool ShowNoteOnImage { get; set; }

            /// <summary>
            /// Gets or sets the saved note text color as HEX.
            /// </summary>
            public string NoteTextColor { get; set; }

            /// <summary>
            /// Gets or sets the saved note background color as HEX (including alpha).
            /// </summary>
            public string NoteBackgroundColor { get; set; }

            /// <summary>
            /// Gets or sets the saved note font size.
            /// </summary>
            public float NoteFontSize { get; set; }
        }
    }
}
