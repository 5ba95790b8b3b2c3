/*
 * Builds the three wizard cards (sample range, document groups, column mappings with matching
 * options) and switches which one the content host shows. SetActiveStep is the single switch
 * point: it saves the group checks when leaving step 2, swaps the card into _contentHost,
 * refreshes the summary on step 2, then resizes the scroll area and updates the stepper and
 * buttons. Each card is a TableLayoutPanel from CreateCardLayout, filled row by row by placing
 * controls at layout.RowCount and then calling NextCardRow. WrapCard puts that table in a white
 * panel and tags background-keeping controls "preserve-back". The Excel selection event is
 * attached at most once, and the Application it was attached to is kept so it can be detached.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelAddIn1
{
    public sealed partial class DocSyncForm
    {
        /// <summary>
        /// The Excel application whose SheetSelectionChange this form listens to, kept so the
        /// handler is removed from the same object it was added to.
        /// </summary>
        private Excel.Application _selectionEventsApplication;

        /// <summary>
        /// Shows the card of the given step (clamped to 1..3) in the content host and updates the
        /// stepper and the buttons. Ignored while a run is in progress.
        /// </summary>
        private void SetActiveStep(int step)
        {
            // The return comes before any state changes, so during a run neither _activeStep, the
            // shown card, nor the stepper and buttons move.
            if (_isDocSyncRunning)
            {
                return;
            }

            // Clamping lets callers pass any neighbour of the current step: 0 gives Math.Min(3, 0)
            // = 0 and then Math.Max(1, 0) = 1, and 5 gives Math.Min(3, 5) = 3.
            step = Math.Max(1, Math.Min(3, step));
            // The checks of the displayed group are saved while _activeStep still says 2;
            // re-selecting step 2 from step 2 skips the save.
            if (_activeStep == 2 && step != 2)
            {
                PersistDisplayedDocumentGroupSelection();
            }

            _activeStep = step;
            var card = step == 1 ? _step1Card : step == 2 ? _step2Card : _step3Card;
            // The Contains test means re-selecting the step already shown keeps its card and
            // scroll position; only a real switch clears the host and scrolls back to the top.
            if (_contentHost != null && card != null && !_contentHost.Controls.Contains(card))
            {
                // Suspending layout around Clear and Add makes the host lay out once, with the new
                // card, rather than once per change.
                _contentHost.SuspendLayout();
                _contentHost.Controls.Clear();
                _contentHost.Controls.Add(card);
                _contentHost.AutoScrollPosition = Point.Empty;
                _contentHost.ResumeLayout();
            }

            if (step == 2)
            {
                // The summary is rebuilt on every visit to step 2, so it reflects checks made
                // since the card was last shown.
                UpdateDocumentSummary();
            }

            if (_contentHost != null && card != null)
            {
                // PerformLayout brings PreferredSize up to date before it becomes the scroll
                // range; this also runs when the card was already shown, so a card that has grown
                // (for example by mapping rows) gets a larger scroll area.
                card.PerformLayout();
                _contentHost.AutoScrollMinSize = card.PreferredSize;
            }

            UpdateStepper();
            UpdateNavButtons();
        }

        private void TrySubscribeToExcelSelectionChanges()
        {
            // A non-null field means the handler is already attached, so the guard stops a second
            // += from firing the handler twice per change.
            if (_selectionEventsApplication != null)
            {
                return;
            }

            try
            {
                // When the add-in or its Application is not available, the method returns with the
                // field still null, so a later call tries again.
                var app = Globals.ThisAddIn?.Application;
                if (app == null)
                {
                    return;
                }

                app.SheetSelectionChange += Application_SheetSelectionChange;
                // The field is set only after += succeeds, so a failed subscription also leaves it
                // null and open to a retry.
                _selectionEventsApplication = app;
            }
            catch (Exception ex)
            {
                // Without the event the sample only follows the selection on Next or Enter.
                CysaFenDebugLog.LogException("DocSync", ex, "Subscribe to selection changes");
            }
        }

        private void TryUnsubscribeFromExcelSelectionChanges()
        {
            // The field is cleared before -= is attempted, so even if removal throws the form
            // counts as unsubscribed and a later subscribe can attach afresh.
            var app = _selectionEventsApplication;
            _selectionEventsApplication = null;
            if (app == null)
            {
                return;
            }

            try
            {
                app.SheetSelectionChange -= Application_SheetSelectionChange;
            }
            catch
            {
                // Excel may be shutting down; its event source goes with it.
            }
        }

        /// <summary>
        /// Step 1: the sample range (typed or taken from the Excel selection), its status, and how
        /// the header row is found.
        /// </summary>
        private Panel BuildStep1Card()
        {
            // Three columns: field labels (auto), the input that takes the spare width, and one
            // more auto column that the range box and status label span into.
            var layout = CreateCardLayout(3);
            AddCardText(layout, "Select the cells in Excel that hold the values to look up in the documents, or type a range such as A3:A8 and press Enter.");

            // Each row follows one pattern: controls go into row layout.RowCount, and NextCardRow
            // then opens the next row.
            layout.Controls.Add(CreateFieldLabel("Sample range"), 0, layout.RowCount);
            _sampleRangeBox = new TextBox { Dock = DockStyle.Fill, Margin = new Padding(0, 3, 6, 3) };
            _sampleRangeBox.KeyDown += SampleRangeBox_KeyDown;
            // Leaving the box commits only text the user typed; text set from the selection
            // clears Modified.
            _sampleRangeBox.Leave += (s, e) =>
            {
                // Modified is cleared before committing, so leaving the box again without typing
                // does not commit the same text twice.
                if (_sampleRangeBox.Modified)
                {
                    _sampleRangeBox.Modified = false;
                    CommitTypedSampleRange(silent: true);
                }
            };
            layout.Controls.Add(_sampleRangeBox, 1, layout.RowCount);
            layout.SetColumnSpan(_sampleRangeBox, 2);
            NextCardRow(layout);

            // The icon sits in the label column, anchored right, so it lines up beside the status
            // text in column 1.
            _sampleStatusIcon = new PictureBox
            {
                Size = new Size(16, 16),
                SizeMode = PictureBoxSizeMode.Zoom,
                Anchor = AnchorStyles.Right,
                Margin = new Padding(0, 4, 6, 4)
            };
            _sampleStatusLabel = new Label
            {
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 4, 0, 4),
                Tag = "preserve-back"
            };
            layout.Controls.Add(_sampleStatusIcon, 0, layout.RowCount);
            layout.Controls.Add(_sampleStatusLabel, 1, layout.RowCount);
            layout.SetColumnSpan(_sampleStatusLabel, 2);
            NextCardRow(layout);

            _firstRowHeaderCheckBox = new CheckBox
            {
                Text = "The first row of the sample holds column headers",
                AutoSize = true,
                Margin = new Padding(0, 6, 0, 3)
            };
            // Each tick or untick re-derives the header row from the sample.
            _firstRowHeaderCheckBox.CheckedChanged += (s, e) => ApplyHeaderRowFromSample();
            layout.Controls.Add(_firstRowHeaderCheckBox, 0, layout.RowCount);
            layout.SetColumnSpan(_firstRowHeaderCheckBox, 3);
            NextCardRow(layout);

            layout.Controls.Add(CreateFieldLabel("Header row"), 0, layout.RowCount);
            // The maximum, 1048576, is the number of rows on an Excel worksheet, so any sheet row
            // can be chosen.
            _headerRowUpDown = new NumericUpDown
            {
                Minimum = 1,
                Maximum = 1048576,
                Value = 1,
                Width = 90,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 3, 6, 3)
            };
            // A new header row changes which header texts name the columns, so the input column
            // options are rebuilt.
            _headerRowUpDown.ValueChanged += (s, e) => UpdateInputColumnOptions();
            layout.Controls.Add(_headerRowUpDown, 1, layout.RowCount);
            NextCardRow(layout);

            UpdateSampleStatus("Select the sample cells in Excel.", true);
            return WrapCard(layout);
        }

        /// <summary>
        /// Step 2: document groups (choose, rename, add, delete) and the documents checked for the
        /// group shown.
        /// </summary>
        private Panel BuildStep2Card()
        {
            // Four columns: label, the combo or name box filling the spare width, and two
            // auto-sized buttons.
            var layout = CreateCardLayout(4);
            AddCardText(layout, "Tick the documents to search. Documents can be split into groups, so that each mapped column searches its own group.");

            // The out parameters assign the add and delete button fields, which are wired to
            // AddDocumentGroup and DeleteActiveDocumentGroup.
            _documentGroupCombo = AddComboRow(layout, "Document group", ComboBoxStyle.DropDownList,
                "Add group", AddDocumentGroup, out _addDocumentGroupButton,
                "Delete group", DeleteActiveDocumentGroup, out _deleteDocumentGroupButton);
            _documentGroupCombo.SelectedIndexChanged += DocumentGroupCombo_SelectedIndexChanged;

            layout.Controls.Add(CreateFieldLabel("Group name"), 0, layout.RowCount);
            _documentGroupNameTextBox = new TextBox { Dock = DockStyle.Fill, Margin = new Padding(0, 3, 6, 3) };
            _documentGroupNameTextBox.Leave += (s, e) => CommitDocumentGroupName();
            _documentGroupNameTextBox.KeyDown += (s, e) =>
            {
                if (e.KeyCode != Keys.Enter)
                {
                    return;
                }

                // SuppressKeyPress stops the KeyPress for Enter, so the single-line box does not
                // go on to process the key after the name is committed.
                e.SuppressKeyPress = true;
                e.Handled = true;
                CommitDocumentGroupName();
            };
            layout.Controls.Add(_documentGroupNameTextBox, 1, layout.RowCount);
            NextCardRow(layout);

            // CheckOnClick makes one click toggle a check, and IntegralHeight false keeps the
            // given height (180 docked, 240 otherwise) instead of rounding it to whole items.
            _documentList = new CheckedListBox
            {
                CheckOnClick = true,
                IntegralHeight = false,
                Dock = DockStyle.Fill,
                Height = _isDockedMode ? 180 : 240,
                Margin = new Padding(0, 6, 0, 3)
            };
            // Changes to the checks are routed through DocumentList_ItemCheck.
            _documentList.ItemCheck += DocumentList_ItemCheck;
            layout.Controls.Add(_documentList, 0, layout.RowCount);
            layout.SetColumnSpan(_documentList, 4);
            NextCardRow(layout);

            _documentSummaryLabel = new Label { AutoSize = true, Margin = new Padding(0, 3, 0, 3) };
            layout.Controls.Add(_documentSummaryLabel, 0, layout.RowCount);
            layout.SetColumnSpan(_documentSummaryLabel, 4);
            NextCardRow(layout);

            // The default group exists from the start, so the selector shows it at once.
            RefreshDocumentGroupSelector();
            return WrapCard(layout);
        }

        /// <summary>
        /// Step 3: presets, the column mappings (group, OCR, sample column, output column) and the
        /// collapsible matching options.
        /// </summary>
        private Panel BuildStep3Card()
        {
            var layout = CreateCardLayout(4);
            AddCardText(layout, "Map each sample column to the column that receives the document reference, then match all rows.");

            _presetCombo = AddComboRow(layout, "Preset", ComboBoxStyle.DropDown,
                "Save preset", SaveCurrentAsPreset, out _savePresetButton,
                "Delete preset", DeleteSelectedPreset, out _deletePresetButton);
            _presetCombo.SelectionChangeCommitted += (s, e) => ApplySelectedPreset();

            // Five columns: group (30%), OCR (auto), sample column (40%), output column (30%) and
            // a fixed-width action column; row 0 holds the headers and the "+" button.
            _mappingTable = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                ColumnCount = 5,
                RowCount = 1,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0, 8, 0, 4)
            };
            _mappingTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30f));
            _mappingTable.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            _mappingTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40f));
            _mappingTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30f));
            _mappingTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, GetMappingActionColumnWidth()));
            _mappingTable.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _mappingTable.Controls.Add(CreateColumnHeader("Document group"), 0, 0);
            _mappingTable.Controls.Add(CreateColumnHeader("Use OCR"), 1, 0);
            _mappingTable.Controls.Add(CreateColumnHeader("Sample column"), 2, 0);
            _mappingTable.Controls.Add(CreateColumnHeader("Output column"), 3, 0);

            _addMappingButton = new Button
            {
                Text = "+",
                AutoSize = false,
                Size = _mappingAddButtonSize,
                Anchor = AnchorStyles.None,
                Margin = new Padding(4)
            };
            _addMappingButton.Click += (s, e) =>
            {
                // The mappings are flagged as customized before the new row is added.
                MarkMappingsAsCustomized();
                AddMappingRow(groupId: GetPreferredMappingGroupId());
            };
            _mappingTable.Controls.Add(_addMappingButton, 4, 0);
            layout.Controls.Add(_mappingTable, 0, layout.RowCount);
            layout.SetColumnSpan(_mappingTable, 4);
            NextCardRow(layout);

            _matchingOptionsToggleButton = new Button
            {
                Text = "+ Matching options",
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlatStyle = FlatStyle.Flat,
                Margin = new Padding(0, 8, 0, 4)
            };
            _matchingOptionsToggleButton.FlatAppearance.BorderSize = 0;
            // The toggle flips the stored _matchingOptionsExpanded rather than reading the panel's
            // Visible.
            _matchingOptionsToggleButton.Click += (s, e) => SetMatchingOptionsExpanded(!_matchingOptionsExpanded);
            layout.Controls.Add(_matchingOptionsToggleButton, 0, layout.RowCount);
            layout.SetColumnSpan(_matchingOptionsToggleButton, 4);
            NextCardRow(layout);

            // The panel is created hidden; the SetMatchingOptionsExpanded call below applies the
            // stored flag once all rows exist.
            _matchingOptionsContentPanel = BuildMatchingOptionsPanel();
            layout.Controls.Add(_matchingOptionsContentPanel, 0, layout.RowCount);
            layout.SetColumnSpan(_matchingOptionsContentPanel, 4);
            NextCardRow(layout);

            // One mapping row is added at build time, so the table is never shown with only its
            // header row.
            AddMappingRow(groupId: GetPreferredMappingGroupId());
            SetMatchingOptionsExpanded(_matchingOptionsExpanded);
            return WrapCard(layout);
        }

        private Panel BuildMatchingOptionsPanel()
        {
            // Two columns: labels sized to their text, inputs taking the rest.
            var options = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                ColumnCount = 2,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(12, 0, 0, 4),
                Visible = false
            };
            options.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            options.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

            // Defaults: fuzzy matching on, partial matches off, tolerance 0 to 100 in 0.5 steps
            // with two decimals, confidence 30 to 99 starting at 65, review candidates 1 to 20
            // starting at 5.
            _fuzzyMatchCheckBox = new CheckBox { Text = "Use fuzzy matching", AutoSize = true, Checked = true, Margin = new Padding(0, 3, 0, 3) };
            _partialMatchCheckBox = new CheckBox { Text = "Allow partial matches", AutoSize = true, Margin = new Padding(0, 3, 0, 3) };
            _numericToleranceUpDown = CreateOptionUpDown(0m, 100m, 0m, 2, 0.5m);
            _confidenceThresholdUpDown = CreateOptionUpDown(30m, 99m, 65m, 0, 1m);
            _maxReviewCandidatesUpDown = CreateOptionUpDown(1m, 20m, 5m, 0, 1m);
            _autoChooseBestCandidateCheckBox = new CheckBox { Text = "Choose the best candidate without asking", AutoSize = true, Margin = new Padding(0, 3, 0, 3) };
            // Ticking or unticking auto-choose updates the candidate review controls.
            _autoChooseBestCandidateCheckBox.CheckedChanged += (s, e) => UpdateCandidateReviewControls();

            // Each ++row puts the next control on a fresh row; the six rows end with row = 5, so
            // RowCount becomes 6 and the loop adds six AutoSize styles.
            int row = 0;
            options.Controls.Add(_fuzzyMatchCheckBox, 0, row);
            options.SetColumnSpan(_fuzzyMatchCheckBox, 2);
            options.Controls.Add(_partialMatchCheckBox, 0, ++row);
            options.SetColumnSpan(_partialMatchCheckBox, 2);
            options.Controls.Add(CreateFieldLabel("Numeric tolerance (%)"), 0, ++row);
            options.Controls.Add(_numericToleranceUpDown, 1, row);
            options.Controls.Add(CreateFieldLabel("Confidence threshold (%)"), 0, ++row);
            options.Controls.Add(_confidenceThresholdUpDown, 1, row);
            options.Controls.Add(CreateFieldLabel("Candidates to review"), 0, ++row);
            options.Controls.Add(_maxReviewCandidatesUpDown, 1, row);
            options.Controls.Add(_autoChooseBestCandidateCheckBox, 0, ++row);
            options.SetColumnSpan(_autoChooseBestCandidateCheckBox, 2);
            options.RowCount = row + 1;
            for (int i = 0; i <= row; i++)
            {
                options.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            }

            return options;
        }

        private void DocumentGroupCombo_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Selection changes made while the group UI is being synced are ignored, as is any
            // selected item that is not a DocSyncGroupDefinition.
            if (_suppressDocumentGroupUiSync || !(_documentGroupCombo.SelectedItem is DocSyncGroupDefinition group))
            {
                return;
            }

            // The checks of the group shown so far are saved by RefreshDocumentList before the
            // list switches to the newly chosen group.
            _activeDocumentGroupId = group.Id;
            // The name box is updated to the newly chosen group before the document list is
            // refreshed.
            UpdateActiveDocumentGroupNameBox();
            RefreshDocumentList();
        }

        private void CommitDocumentGroupName()
        {
            if (_suppressDocumentGroupUiSync)
            {
                return;
            }

            var activeGroup = GetActiveDocumentGroup();
            // The trimmed text is compared ordinally with the active group's name; when they match
            // there is nothing to commit, so repeated Leave or Enter events cost nothing. With no
            // active group it falls through to NormalizeActiveDocumentGroupName.
            if (activeGroup != null && string.Equals(activeGroup.Name, _documentGroupNameTextBox.Text?.Trim(), StringComparison.Ordinal))
            {
                return;
            }

            NormalizeActiveDocumentGroupName();
        }

        /// <summary>A labelled combo box followed by two buttons, on one row of a four-column card.</summary>
        private static ComboBox AddComboRow(
            TableLayoutPanel layout,
            string label,
            ComboBoxStyle style,
            string firstText,
            Action firstAction,
            out Button firstButton,
            string secondText,
            Action secondAction,
            out Button secondButton)
        {
            // The combo fills column 1, the card's only percent column, so it takes whatever width
            // the label and buttons leave.
            var combo = new ComboBox { DropDownStyle = style, Dock = DockStyle.Fill, Margin = new Padding(0, 3, 6, 3) };
            firstButton = CreateCardButton(firstText);
            firstButton.Click += (s, e) => firstAction();
            secondButton = CreateCardButton(secondText);
            secondButton.Click += (s, e) => secondAction();
            layout.Controls.Add(CreateFieldLabel(label), 0, layout.RowCount);
            layout.Controls.Add(combo, 1, layout.RowCount);
            layout.Controls.Add(firstButton, 2, layout.RowCount);
            layout.Controls.Add(secondButton, 3, layout.RowCount);
            NextCardRow(layout);
            return combo;
        }

        /// <summary>
        /// Column 1 is the single 100% column and takes the spare width; every other column sizes
        /// to its content.
        /// </summary>
        private TableLayoutPanel CreateCardLayout(int columnCount)
        {
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                ColumnCount = columnCount,
                RowCount = 0,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(0),
                Margin = new Padding(0)
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // Columns from index 2 onward are auto-sized; with columnCount 2 the loop adds none.
            for (int i = 2; i < columnCount; i++)
            {
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            }

            return layout;
        }

        private static void NextCardRow(TableLayoutPanel layout)
        {
            // A row style is added with every increment, so the number of row styles always equals
            // RowCount, which starts at 0.
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowCount++;
        }

        private void AddCardText(TableLayoutPanel layout, string text)
        {
            var label = new Label
            {
                Text = text,
                AutoSize = true,
                MaximumSize = new Size(_isDockedMode ? 360 : 760, 0),
                Margin = new Padding(0, 0, 0, 8)
            };
            layout.Controls.Add(label, 0, layout.RowCount);
            // The text spans every column of the card, whatever its column count.
            layout.SetColumnSpan(label, layout.ColumnCount);
            NextCardRow(layout);
        }

        private static Label CreateFieldLabel(string text)
        {
            return new Label
            {
                Text = text,
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 6, 10, 3)
            };
        }

        private Label CreateColumnHeader(string text)
        {
            return new Label
            {
                Text = text,
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Font = new Font(Font, FontStyle.Bold),
                Margin = new Padding(6, 4, 6, 4)
            };
        }

        private static Button CreateCardButton(string text)
        {
            return new Button
            {
                Text = text,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(8, 2, 8, 2),
                Margin = new Padding(0, 2, 6, 2)
            };
        }

        private static NumericUpDown CreateOptionUpDown(decimal minimum, decimal maximum, decimal value, int decimals, decimal increment)
        {
            // Minimum and Maximum are assigned before Value because NumericUpDown throws
            // ArgumentOutOfRangeException when Value is set outside its current range.
            return new NumericUpDown
            {
                Minimum = minimum,
                Maximum = maximum,
                DecimalPlaces = decimals,
                Increment = increment,
                Value = value,
                Width = 90,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 3, 0, 3)
            };
        }

        /// <summary>
        /// The card is a white panel in the light theme: it and its labels, check boxes and
        /// layout panels keep the host's background ("preserve-back"), while inputs and buttons
        /// take the theme's colours.
        /// </summary>
        private Panel WrapCard(TableLayoutPanel layout)
        {
            var card = new Panel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = Color.White,
                Padding = _isDockedMode ? new Padding(6) : new Padding(14, 12, 14, 12),
                Margin = new Padding(0),
                Tag = "preserve-back"
            };
            // The card's own Tag is set directly; MarkPreserveBack covers only the table and its
            // descendants.
            card.Controls.Add(layout);
            MarkPreserveBack(layout);
            return card;
        }

        private static void MarkPreserveBack(Control control)
        {
            // Only untagged labels, check boxes, picture boxes and panels (TableLayoutPanel
            // included) are tagged, and an existing Tag is kept. Text boxes, buttons, combo boxes,
            // up-downs and the checked list are left untagged, so they take the theme colours.
            if (control.Tag == null && (control is Label || control is CheckBox || control is Panel || control is PictureBox))
            {
                control.Tag = "preserve-back";
            }

            // The walk recurses into every child, so controls in nested tables such as the mapping
            // and options panels are tagged too.
            foreach (Control child in control.Controls)
            {
                MarkPreserveBack(child);
            }
        }
    }
}
