/*
 * Shows documents as checkable RemoveOption items and reports which ones the user picked. The
 * constructor builds a one-column table (prompt, list, path line, select-all box, buttons), fills
 * the list while skipping null options, and highlights the first item. After every highlight or
 * check change, UpdateState keeps the path line, the Remove button and the select-all box in step
 * with the list. The select-all box and the list drive each other, and the shared _updatingChecks
 * flag stops each change made by code from echoing back as a user change.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ExcelAddIn1
{
    /// <summary>
    /// Lets the user pick the loaded documents to remove. The form only chooses: the ribbon reads
    /// SelectedDocumentIndices (or SelectedDocumentIndex when nothing is ticked) after OK and
    /// removes the documents itself.
    /// </summary>
    internal sealed class RemoveDocumentForm : Form
    {
        static string T(string english, string german, string dutch) =>
            UiLocalization.T(english, german, dutch);

        /// <summary>
        /// One removable document: Index is its position in the DocumentManager, Label the name
        /// shown and Path its original file path.
        /// </summary>
        public sealed class RemoveOption
        {
            public int Index { get; set; }
            public string Label { get; set; }
            public string Path { get; set; }

            /// <summary>
            /// The list shows each item through ToString, so Label is the visible text; a null
            /// Label shows as an empty row instead of throwing.
            /// </summary>
            public override string ToString() => Label ?? string.Empty;
        }

        private readonly CheckedListBox _list;
        private readonly CheckBox _selectAllCheck;
        private readonly Label _pathLabel;
        private readonly Button _removeButton;
        /// <summary>
        /// True while the code itself is changing check states, so that the select-all handler and
        /// UpdateState do not set each other off in a loop.
        /// </summary>
        private bool _updatingChecks;

        public RemoveDocumentForm(IEnumerable<RemoveOption> options)
        {
            Text = T("Remove Document", "Dokument entfernen", "Document verwijderen");
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = false;
            MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = SystemFonts.MessageBoxFont;
            ClientSize = new Size(480, 380);
            MinimumSize = new Size(380, 300);
            WindowIconHelper.Apply(this);

            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 5,
                Padding = new Padding(12)
            };
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // Only the list row stretches. The other rows size to their content, so any extra
            // height from resizing goes to the list.
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(layout);

            layout.Controls.Add(new Label
            {
                Text = T("Tick the documents to remove:", "Zu entfernende Dokumente auswaehlen:", "Vink de te verwijderen documenten aan:"),
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 6)
            }, 0, 0);

            _list = new CheckedListBox
            {
                Dock = DockStyle.Fill,
                CheckOnClick = true,
                IntegralHeight = false,
                HorizontalScrollbar = true
            };
            // A null sequence gives an empty list and null entries are dropped, so every item is a
            // RemoveOption for the OfType and as-casts in the selection properties.
            foreach (var option in options ?? Enumerable.Empty<RemoveOption>())
            {
                if (option != null)
                {
                    _list.Items.Add(option);
                }
            }
            _list.SelectedIndexChanged += (s, e) => UpdateState();
            // ItemCheck fires before the check state changes, so the state is read once the
            // change has been applied.
            _list.ItemCheck += (s, e) => BeginInvokeIfHandle(UpdateState);
            layout.Controls.Add(_list, 0, 1);

            _pathLabel = new Label
            {
                AutoSize = true,
                AutoEllipsis = true,
                Margin = new Padding(0, 6, 0, 0)
            };
            layout.Controls.Add(_pathLabel, 0, 2);

            _selectAllCheck = new CheckBox
            {
                Text = T("Select all", "Alle auswaehlen", "Alles selecteren"),
                AutoSize = true,
                Margin = new Padding(0, 6, 0, 6)
            };
            _selectAllCheck.CheckedChanged += (s, e) =>
            {
                // Ignores the changes that UpdateState makes to the box itself, so syncing the box
                // from the list does not tick or untick every item.
                if (_updatingChecks)
                {
                    return;
                }

                // Each SetItemChecked raises ItemCheck, which queues UpdateState once the handle
                // exists. Those queued calls run after the flag is cleared and recompute the box
                // from the final states, which by then agree with it.
                _updatingChecks = true;
                for (int i = 0; i < _list.Items.Count; i++)
                {
                    _list.SetItemChecked(i, _selectAllCheck.Checked);
                }
                _updatingChecks = false;
                UpdateState();
            };
            layout.Controls.Add(_selectAllCheck, 0, 3);

            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true
            };
            // Because the button has a DialogResult, clicking it closes the form with OK without
            // any click handler.
            _removeButton = new Button { Text = T("Remove", "Entfernen", "Verwijderen"), DialogResult = DialogResult.OK, AutoSize = true };
            var cancelButton = new Button { Text = T("Cancel", "Abbrechen", "Annuleren"), DialogResult = DialogResult.Cancel, AutoSize = true };
            buttons.Controls.Add(_removeButton);
            buttons.Controls.Add(cancelButton);
            layout.Controls.Add(buttons, 0, 4);

            AcceptButton = _removeButton;
            CancelButton = cancelButton;
            if (_list.Items.Count > 0)
            {
                // With the first item highlighted, Remove is enabled from the start even when
                // nothing is ticked, and SelectedDocumentIndex names that item.
                _list.SelectedIndex = 0;
            }
            // With an empty list, this leaves Remove disabled, the path line blank and the
            // select-all box unticked.
            UpdateState();
            DialogWindowStateManager.Attach(this);
        }

        /// <summary>
        /// The DocumentManager indices of the ticked documents, in list order.
        /// </summary>
        public List<int> SelectedDocumentIndices =>
            _list.CheckedItems.OfType<RemoveOption>().Select(option => option.Index).ToList();

        /// <summary>
        /// The DocumentManager index of the highlighted document, or -1 when none is highlighted.
        /// </summary>
        public int SelectedDocumentIndex => (_list.SelectedItem as RemoveOption)?.Index ?? -1;

        /// <summary>
        /// Colors the form and every nested control recursively: list boxes and buttons get the
        /// input color, and the rest get the background. A custom back color replaces only the
        /// background. The dark title bar is set only once the window handle exists, so a call made
        /// before the form is shown skips that step.
        /// </summary>
        public void ApplyTheme(bool useDark, Color? customBackColor = null)
        {
            var back = customBackColor ?? (useDark ? ColorTranslator.FromHtml("#212121") : SystemColors.Control);
            var fore = useDark ? Color.WhiteSmoke : SystemColors.ControlText;
            var input = useDark ? Color.FromArgb(45, 45, 45) : Color.White;
            void Apply(Control control)
            {
                control.BackColor = control is CheckedListBox || control is Button ? input : back;
                control.ForeColor = fore;
                if (control is Button button)
                {
                    // In dark mode, visual styles and the standard look are turned off so that the
                    // button shows the input color.
                    button.UseVisualStyleBackColor = !useDark;
                    button.FlatStyle = useDark ? FlatStyle.Flat : FlatStyle.Standard;
                }
                foreach (Control child in control.Controls) Apply(child);
            }
            Apply(this);
            if (IsHandleCreated) WindowIconHelper.TryApplyDarkTitleBar(Handle, useDark);
        }

        private void BeginInvokeIfHandle(Action action)
        {
            // BeginInvoke throws before the handle exists, so in that case the action runs at
            // once. Afterwards it is queued behind the current message, which lets an ItemCheck
            // finish applying its change first.
            if (IsHandleCreated)
            {
                BeginInvoke(action);
            }
            else
            {
                action();
            }
        }

        private void UpdateState()
        {
            // A call queued by BeginInvoke can run after the form was closed and disposed; this
            // check keeps it off disposed controls.
            if (IsDisposed)
            {
                return;
            }

            _pathLabel.Text = (_list.SelectedItem as RemoveOption)?.Path ?? string.Empty;
            // Remove is allowed with a tick or with only a highlight, which are the two cases the
            // selection properties report.
            _removeButton.Enabled = _list.CheckedItems.Count > 0 || _list.SelectedItem != null;
            if (!_updatingChecks)
            {
                _updatingChecks = true;
                // Ticked only when every item is checked, and never for an empty list. Setting it
                // raises CheckedChanged, which the flag turns into a no-op.
                _selectAllCheck.Checked = _list.Items.Count > 0 && _list.CheckedItems.Count == _list.Items.Count;
                _updatingChecks = false;
            }
        }
    }
}
