/*
 * Builds the snip-mode toolbars shown with the image viewer and keeps them, the ribbon toggle
 * buttons and the viewers' own snip state in step. A click on an external toolbar button flips the
 * matching ribbon toggle and runs that toggle's ribbon handler, which enables or disables the mode
 * on the active viewer. The viewer then raises SnipModeChanged and OcrRequestStateChanged, whose
 * handlers update the active flags and the pending-request counters. Every path ends in
 * UpdateSnipRunningLabels, which refreshes ribbon labels, the cancel buttons and the external
 * toolbar colours. The process-images setting is shared by the ribbon button and the toolbar
 * switches, and a sync flag stops programmatic updates from echoing back as user changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Net.Http;
using System.Windows.Forms;
using System.Xml.Linq;
using Colors = System.Drawing.ColorTranslator;
using Cyotek.Windows.Forms;
using Microsoft.Office.Tools.Ribbon;
using Office = global::Microsoft.Office.Core;
using ExcelAddIn1.Properties;
using Docnet.Core;
using System.Text.Json;
using DColors = System.Drawing.Color;
using MsoSpt = global::Microsoft.Office.Interop.Excel.XlSpecialCellsValue;
using Point = System.Drawing.Point;

namespace ExcelAddIn1
{
    public partial class Ribbon1
    {
        /// <summary>
        /// Builds a new external toolbar: a 96-px host whose left part holds the eight mode buttons
        /// and whose right part holds the process-images switch and the cancel button. It ends by
        /// loading icons and colours, but the state step does nothing until _externalSnipToolbar
        /// refers to a live panel, and this method does not set that field.
        /// </summary>
        private Panel CreateExternalSnipToolbar()
        {
            // The dictionary is emptied so that it only tracks the buttons of the toolbar being
            // built now. Buttons from an earlier toolbar are no longer updated.
            _externalSnipButtons.Clear();
            // One ToolTip instance is created lazily and reused across rebuilds, so tooltips set
            // on later buttons share it.
            if (_externalSnipToolTip == null)
            {
                _externalSnipToolTip = new ToolTip();
            }

            var host = new Panel
            {
                Dock = DockStyle.Top,
                Height = 96,
                Margin = new Padding(0),
                Padding = new Padding(8, 8, 8, 8)
            };

            // WrapContents false with AutoScroll means the buttons stay on one row and scroll
            // sideways when space runs out. Each button takes 76 px plus a 10-px right margin, so
            // all eight need 688 px.
            var tools = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = new Padding(0),
                Padding = new Padding(0),
                BackColor = Color.Transparent
            };
            // Docked right and auto-sized, so this panel takes exactly the width of the switch
            // group and cancel button.
            var actions = new FlowLayoutPanel
            {
                Dock = DockStyle.Right,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = new Padding(0),
                Padding = new Padding(0),
                BackColor = Color.Transparent
            };
            // The fill panel gets whatever width is left after the right-docked actions panel is
            // laid out, so the action controls are never covered by the buttons.
            host.Controls.Add(tools);
            host.Controls.Add(actions);

            // Buttons appear left to right in this order. Each gets its tooltip from
            // GetSnipSuperTip, and its snip key becomes the button's Tag for the click handler.
            CreateExternalSnipModeButton(tools, SnipTextKey, T("Text\r\nCut", "Text\r\nCut", "Tekst\r\nsnede"), GetSnipSuperTip(SnipTextKey));
            CreateExternalSnipModeButton(tools, SnipErrorKey, T("Error\r\nCut", "Fehler\r\nCut", "Fout\r\nsnede"), GetSnipSuperTip(SnipErrorKey));
            CreateExternalSnipModeButton(tools, SnipTickKey, T("Tick\r\nCut", "Pruef\r\nCut", "Vink\r\nsnede"), GetSnipSuperTip(SnipTickKey));
            CreateExternalSnipModeButton(tools, SnipTableKey, T("Table\r\nCut", "Tabelle\r\nCut", "Tabel\r\nsnede"), GetSnipSuperTip(SnipTableKey));
            CreateExternalSnipModeButton(tools, SnipSumKey, T("Sum\r\nCut", "Summe\r\nCut", "Som\r\nsnede"), GetSnipSuperTip(SnipSumKey));
            CreateExternalSnipModeButton(tools, SnipOmitKey, T("Remove\r\nCut", "Entfern.\r\nCut", "Verwijder\r\nsnede"), GetSnipSuperTip(SnipOmitKey));
            CreateExternalSnipModeButton(tools, SnipNoteKey, T("Note\r\nCut", "Notiz\r\nCut", "Notitie\r\nsnede"), GetSnipSuperTip(SnipNoteKey));
            CreateExternalSnipModeButton(tools, SnipRedactKey, T("Redact\r\nCut", "Schwarz\r\nCut", "Redact\r\nsnede"), GetSnipSuperTip(SnipRedactKey));

            // A 1-px wide, 72-px tall panel with no handlers, placed first in the actions row to
            // separate the mode buttons from the switch group.
            var script = new Panel
            {
                Width = 1,
                Height = 72,
                Margin = new Padding(8, 4, 14, 0)
            };

            // The top margins of the label (28), the switch (26) and the cancel button (14) push
            // the shorter controls down so they line up with the 52-px cancel button.
            _externalProcessImagesLabel = new Label
            {
                AutoSize = true,
                Margin = new Padding(0, 28, 10, 0),
                Text = GetProcessImagesModeLabel(),
                TextAlign = ContentAlignment.MiddleLeft,
                Cursor = Cursors.Hand
            };
            _externalProcessImagesToggle = new ToggleSwitchControl
            {
                Width = ExternalSnipIconPx,
                Height = 26,
                Margin = new Padding(0, 26, 14, 0)
            };
            // Clicking the label flips the switch. That raises CheckedChanged and goes through the
            // same path as clicking the switch itself. The null and disposed check guards against
            // the field pointing at a switch from a toolbar that has been torn down.
            _externalProcessImagesLabel.Click += (s, e) =>
            {
                if (_externalProcessImagesToggle != null && !_externalProcessImagesToggle.IsDisposed)
                {
                    _externalProcessImagesToggle.Checked = !_externalProcessImagesToggle.Checked;
                }
            };

            // This handler reads the new value from the sender and ignores changes made while
            // SyncProcessImagesToggleState is writing to the switch.
            _externalProcessImagesToggle.CheckedChanged += ProcessImagesToggle_CheckedChanged;

            _externalCancelSnipButton = new Button
            {
                AutoSize = false,
                Width = 52,
                Height = 52,
                Margin = new Padding(0, 14, 0, 0),
                FlatStyle = FlatStyle.Flat,
                Text = "X",
                UseVisualStyleBackColor = false,
                TabStop = false
            };
            _externalCancelSnipButton.FlatAppearance.BorderSize = 1;
            // Shares its handler with the embedded toolbar's cancel button, so both stop snip mode
            // the same way.
            _externalCancelSnipButton.Click += CancelSnipButton_Click;

            // Controls are added in left-to-right order: separator, label, switch, cancel button.
            actions.Controls.Add(script);
            actions.Controls.Add(_externalProcessImagesLabel);
            actions.Controls.Add(_externalProcessImagesToggle);
            actions.Controls.Add(_externalCancelSnipButton);

            // Icons are copied from the ribbon buttons now, because the mode buttons were created
            // without images.
            UpdateExternalSnipToolbarIcons();
            UpdateExternalSnipToolbarState();
            return host;
        }

        /// <summary>
        /// Creates one fixed 76×76 flat mode button and registers it under its snip key. The
        /// indexer assignment means a repeated key replaces the tracked button, while both buttons
        /// stay in the panel. Text is left empty, and the icon is assigned later by
        /// SetExternalSnipButtonVisual.
        /// </summary>
        private void CreateExternalSnipModeButton(FlowLayoutPanel parent, string snipKey, string text, string toolTip)
        {
            var button = new Button
            {
                AutoSize = false,
                Width = 76,
                Height = 76,
                Margin = new Padding(0, 0, 10, 0),
                Padding = new Padding(8),
                FlatStyle = FlatStyle.Flat,
                Text = string.Empty,
                Tag = snipKey,
                TextImageRelation = TextImageRelation.ImageBeforeText,
                ImageAlign = ContentAlignment.MiddleCenter,
                TextAlign = ContentAlignment.MiddleCenter,
                UseVisualStyleBackColor = false,
                TabStop = false
            };
            button.FlatAppearance.BorderSize = 1;
            button.Click += ExternalSnipModeButton_Click;

            _externalSnipButtons[snipKey] = button;
            parent.Controls.Add(button);
            _externalSnipToolTip?.SetToolTip(button, toolTip);
        }

        /// <summary>
        /// Routes an external button click through the ribbon. The handler first flips the ribbon
        /// toggle and then calls its click handler with null event args, because handlers such as
        /// HandleSnipToggle read Checked to choose between enable and disable. For example, with
        /// omitSnip unchecked a click sets Checked to true, and HandleSnipToggle then calls
        /// EnableOmitMode.
        /// </summary>
        private void ExternalSnipModeButton_Click(object sender, EventArgs e)
        {
            // Senders that are not buttons, or that have no string Tag, are ignored without any
            // refresh.
            if (!(sender is Button button) || !(button.Tag is string snipKey))
            {
                return;
            }

            switch (snipKey)
            {
                case SnipTextKey:
                    snipText.Checked = !snipText.Checked;
                    snipText_Click(snipText, null);
                    break;
                case SnipTableKey:
                    snipTable.Checked = !snipTable.Checked;
                    snipTable_Click(snipTable, null);
                    break;
                case SnipErrorKey:
                    errorSnip.Checked = !errorSnip.Checked;
                    errorSnip_Click(errorSnip, null);
                    break;
                case SnipTickKey:
                    tickSnip.Checked = !tickSnip.Checked;
                    tickSnip_Click(tickSnip, null);
                    break;
                case SnipSumKey:
                    sumSnip.Checked = !sumSnip.Checked;
                    sumSnip_Click(sumSnip, null);
                    break;
                case SnipOmitKey:
                    omitSnip.Checked = !omitSnip.Checked;
                    omitSnip_Click(omitSnip, null);
                    break;
                case SnipNoteKey:
                    addNote.Checked = !addNote.Checked;
                    addNote_Click(addNote, null);
                    break;
                case SnipRedactKey:
                    redactSnip.Checked = !redactSnip.Checked;
                    redactSnip_Click(redactSnip, null);
                    break;
            }

            // Runs for every key, including one that matches no case, so labels and toolbar
            // colours are refreshed after each click.
            UpdateSnipRunningLabels();
        }

        /// <summary>
        /// Builds the compact 36-px toolbar used inside a viewer. It has no mode buttons, only the
        /// process-images switch and a text cancel button. The switch and button are handed back
        /// through the out parameters so the caller can keep and update them.
        /// </summary>
        private Panel CreateSnipToolbar(out ToggleSwitchControl processImagesToggle, out Button cancelSnipButton)
        {
            var toolbar = new Panel
            {
                Dock = DockStyle.Top,
                Height = 36,
                Margin = new Padding(0),
                Padding = new Padding(8, 4, 8, 4)
            };

            var actions = new FlowLayoutPanel
            {
                Dock = DockStyle.Right,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = new Padding(0),
                Padding = new Padding(0),
                BackColor = Color.Transparent
            };

            var processImagesLabel = new Label
            {
                AutoSize = true,
                Margin = new Padding(0, 4, 8, 0),
                Text = GetProcessImagesModeLabel(),
                TextAlign = ContentAlignment.MiddleLeft
            };
            var processImagesSwitch = new ToggleSwitchControl
            {
                Width = 44,
                Height = 24,
                Margin = new Padding(0, 0, 10, 0)
            };
            // The lambda captures the local switch, so unlike the external label no disposed check
            // is made here.
            processImagesLabel.Click += (s, e) => processImagesSwitch.Checked = !processImagesSwitch.Checked;
            // Shares the handler with the external switch, so either switch changes the same
            // _processImagesForSnips setting.
            processImagesSwitch.CheckedChanged += ProcessImagesToggle_CheckedChanged;
            processImagesToggle = processImagesSwitch;

            var cancelButton = new Button
            {
                AutoSize = false,
                Width = 86,
                Height = 24,
                Margin = new Padding(0),
                FlatStyle = FlatStyle.Flat,
                Text = LabelCancelCut,
                UseVisualStyleBackColor = false,
                TabStop = false
            };
            cancelButton.FlatAppearance.BorderSize = 1;
            cancelButton.Click += CancelSnipButton_Click;
            cancelSnipButton = cancelButton;

            actions.Controls.Add(processImagesLabel);
            actions.Controls.Add(processImagesSwitch);
            actions.Controls.Add(cancelButton);
            toolbar.Controls.Add(actions);
            return toolbar;
        }

        /// <summary>
        /// Copies each ribbon toggle's current image onto the matching external button. Call it
        /// again after ribbon images change, for example on a theme switch, to keep both in step.
        /// </summary>
        private void UpdateExternalSnipToolbarIcons()
        {
            SetExternalSnipButtonVisual(SnipTextKey, snipText.Image);
            SetExternalSnipButtonVisual(SnipErrorKey, errorSnip.Image);
            SetExternalSnipButtonVisual(SnipTickKey, tickSnip.Image);
            SetExternalSnipButtonVisual(SnipTableKey, snipTable.Image);
            SetExternalSnipButtonVisual(SnipSumKey, sumSnip.Image);
            SetExternalSnipButtonVisual(SnipOmitKey, omitSnip.Image);
            SetExternalSnipButtonVisual(SnipNoteKey, addNote.Image);
            SetExternalSnipButtonVisual(SnipRedactKey, redactSnip.Image);
        }

        /// <summary>
        /// Skips keys with no live button, so it is harmless to call before the toolbar exists or
        /// after it is disposed. The image is scaled to ExternalSnipIconPx, and a null image clears
        /// the icon.
        /// </summary>
        private void SetExternalSnipButtonVisual(string snipKey, Image image)
        {
            if (!_externalSnipButtons.TryGetValue(snipKey, out var button) || button == null || button.IsDisposed)
            {
                return;
            }

            button.Text = string.Empty;
            button.Image = image != null ? ResizeForRibbon(image, ExternalSnipIconPx) : null;
        }

        /// <summary>
        /// Pushes _processImagesForSnips into the external switch, its label and tooltip, and the
        /// ribbon button. The flag is raised for the whole update so the CheckedChanged and ribbon
        /// click handlers ignore the events caused by these writes. The finally block clears it
        /// even if an update throws, otherwise every later toggle would be ignored.
        /// </summary>
        private void SyncProcessImagesToggleState()
        {
            _syncingProcessImagesToggleState = true;
            try
            {
                if (_externalProcessImagesToggle != null && !_externalProcessImagesToggle.IsDisposed)
                {
                    _externalProcessImagesToggle.Checked = _processImagesForSnips;
                }

                if (_externalProcessImagesLabel != null && !_externalProcessImagesLabel.IsDisposed)
                {
                    _externalProcessImagesLabel.Text = GetProcessImagesModeLabel();
                    _externalSnipToolTip?.SetToolTip(_externalProcessImagesLabel, GetProcessImagesModeToolTip());
                }

                // The ribbon button shows its state through a generated switch image that depends
                // on both the setting and the dark-icon theme.
                processImagesRibbon.Image = CreateRibbonSwitchImage(_processImagesForSnips, _useDarkIcons);
                processImagesRibbon.Label = GetProcessImagesModeLabel();
                processImagesRibbon.ScreenTip = GetProcessImagesModeLabel();
                processImagesRibbon.SuperTip = GetProcessImagesModeToolTip();
            }
            finally
            {
                _syncingProcessImagesToggleState = false;
            }
        }

        /// <summary>
        /// Acts only for CheckBox senders and only outside a sync. The user's new Checked value
        /// becomes the setting, and an active snip is restarted.
        /// </summary>
        private void ProcessImagesToggle_CheckedChanged(object sender, EventArgs e)
        {
            if (_syncingProcessImagesToggleState || !(sender is CheckBox checkBox))
            {
                return;
            }

            SetProcessImagesForSnips(checkBox.Checked, true);
        }

        /// <summary>
        /// The ribbon button has no checked state of its own here, so each click inverts the stored
        /// setting.
        /// </summary>
        private void processImagesRibbon_Click(object sender, RibbonControlEventArgs e)
        {
            if (_syncingProcessImagesToggleState)
            {
                return;
            }

            SetProcessImagesForSnips(!_processImagesForSnips, true);
        }

        /// <summary>
        /// Stores the setting and always resyncs the controls and labels, even when the value is
        /// unchanged. The running snip mode is restarted only if the value actually changed and
        /// restartActiveSnip is true. Only text, table and sum modes are restarted, checked in that
        /// order, so at most one Start call runs.
        /// </summary>
        private void SetProcessImagesForSnips(bool enabled, bool restartActiveSnip)
        {
            // The comparison must be made before the field is overwritten, or changed would always
            // be false.
            var changed = _processImagesForSnips != enabled;
            _processImagesForSnips = enabled;
            SyncProcessImagesToggleState();
            UpdateSnipRunningLabels();

            if (!changed || !restartActiveSnip)
            {
                return;
            }

            if (_snipTextActive)
            {
                StartSnipText(true);
            }
            else if (_snipTableActive)
            {
                StartSnipTable(true);
            }
            else if (_sumSnipActive)
            {
                StartSumSnip(true);
            }
        }

        /// <summary>
        /// Stops any snip mode and then refreshes labels, which also disables the cancel buttons
        /// once nothing is active or pending.
        /// </summary>
        private void CancelSnipButton_Click(object sender, EventArgs e)
        {
            StopSnipMode();
            UpdateSnipRunningLabels();
        }

        /// <summary>
        /// The cancel buttons in both viewers are enabled while any mode is on or any OCR request
        /// is still running, so a capture in progress can be cancelled after its mode was turned
        /// off.
        /// </summary>
        private void UpdateSharedSnipHeaderControls()
        {
            SyncProcessImagesToggleState();
            var hasRunningOrActiveSnip = HasAnySnipModeActive() || HasPendingSnipRequests();
            _viewer?.SetCancelSnipEnabled(hasRunningOrActiveSnip);
            _externalViewer?.SetCancelSnipEnabled(hasRunningOrActiveSnip);
            UpdateExternalSnipToolbarState();
        }

        /// <summary>
        /// Recolours the external toolbar from the current state. Text, table and sum buttons read
        /// the private active flags, and the other five read their ribbon toggle's Checked. Returns
        /// at once when no live toolbar exists.
        /// </summary>
        private void UpdateExternalSnipToolbarState()
        {
            if (_externalSnipToolbar == null || _externalSnipToolbar.IsDisposed)
            {
                return;
            }

            ApplySnipToolbarTheme(_externalSnipToolbar, _externalProcessImagesToggle, _externalCancelSnipButton);

            UpdateExternalSnipButtonState(SnipTextKey, _snipTextActive);
            UpdateExternalSnipButtonState(SnipTableKey, _snipTableActive);
            UpdateExternalSnipButtonState(SnipErrorKey, errorSnip.Checked);
            UpdateExternalSnipButtonState(SnipTickKey, tickSnip.Checked);
            UpdateExternalSnipButtonState(SnipSumKey, _sumSnipActive);
            UpdateExternalSnipButtonState(SnipOmitKey, omitSnip.Checked);
            UpdateExternalSnipButtonState(SnipNoteKey, addNote.Checked);
            UpdateExternalSnipButtonState(SnipRedactKey, redactSnip.Checked);

            if (_externalCancelSnipButton != null && !_externalCancelSnipButton.IsDisposed)
            {
                // Same condition as UpdateSharedSnipHeaderControls. The external cancel button is
                // both disabled and drawn with the inactive theme colours when nothing is running.
                var hasRunningOrActiveSnip = HasAnySnipModeActive() || HasPendingSnipRequests();
                var activeColor = ColorTranslator.FromHtml("#93E4C6");
                var inactiveBackColor = _useDarkIcons ? Color.FromArgb(56, 56, 56) : Color.White;
                var inactiveForeColor = _useDarkIcons ? Color.WhiteSmoke : SystemColors.ControlText;

                _externalCancelSnipButton.Enabled = hasRunningOrActiveSnip;
                _externalCancelSnipButton.BackColor = hasRunningOrActiveSnip ? activeColor : inactiveBackColor;
                _externalCancelSnipButton.ForeColor = hasRunningOrActiveSnip ? Color.FromArgb(24, 24, 24) : inactiveForeColor;
                _externalSnipToolTip?.SetToolTip(
                    _externalCancelSnipButton,
                    T(
                        "Stop the active snip mode and cancel any in-progress capture.",
                        "Aktiven Schnittmodus beenden und laufende Erfassung abbrechen.",
                        "Stop de actieve snedemodus en annuleer een lopende vastlegging."));
            }
        }

        /// <summary>
        /// Colours one mode button. When active it uses the mint colour with a darker border, and
        /// lighter variants of it for hover and press. When inactive it uses theme-dependent grey
        /// or white, and hover and press share one colour. Missing or disposed buttons are skipped.
        /// </summary>
        private void UpdateExternalSnipButtonState(string snipKey, bool isActive)
        {
            if (!_externalSnipButtons.TryGetValue(snipKey, out var button) || button == null || button.IsDisposed)
            {
                return;
            }

            var activeColor = ColorTranslator.FromHtml("#93E4C6");
            var activeBorder = ControlPaint.Dark(activeColor);
            var inactiveBackColor = _useDarkIcons ? Color.FromArgb(56, 56, 56) : Color.White;
            var inactiveBorder = _useDarkIcons ? Color.FromArgb(92, 92, 92) : Color.FromArgb(189, 189, 189);
            var hoverBackColor = _useDarkIcons ? Color.FromArgb(72, 72, 72) : Color.FromArgb(245, 245, 245);
            var pressedBackColor = activeColor;
            var inactiveForeColor = _useDarkIcons ? Color.WhiteSmoke : SystemColors.ControlText;

            button.BackColor = isActive ? activeColor : inactiveBackColor;
            button.ForeColor = isActive ? Color.FromArgb(24, 24, 24) : inactiveForeColor;
            button.FlatAppearance.BorderColor = isActive ? activeBorder : inactiveBorder;
            button.FlatAppearance.MouseOverBackColor = isActive ? ControlPaint.Light(activeColor) : hoverBackColor;
            button.FlatAppearance.MouseDownBackColor = isActive ? ControlPaint.LightLight(pressedBackColor) : hoverBackColor;
        }

        /// <summary>
        /// Only text, table, error, tick and sum have counters, so omit, note and redact never
        /// count as pending.
        /// </summary>
        private bool HasPendingSnipRequests()
        {
            return _snipTextPendingRequests > 0
                || _snipTablePendingRequests > 0
                || _errorSnipPendingRequests > 0
                || _tickSnipPendingRequests > 0
                || _sumSnipPendingRequests > 0;
        }

        /// <summary>
        /// Covers all eight modes. Three read private flags, and the other five read ribbon toggle
        /// state directly.
        /// </summary>
        private bool HasAnySnipModeActive()
        {
            return _snipTextActive
                || _snipTableActive
                || _sumSnipActive
                || errorSnip.Checked
                || tickSnip.Checked
                || omitSnip.Checked
                || addNote.Checked
                || redactSnip.Checked;
        }

        /// <summary>
        /// Resolves the viewer pane of the active window and returns null when there is none. A
        /// missing or disposed viewer is rebuilt only when createIfMissing is true, and then it
        /// gets its events hooked, user preferences and the navigation theme. In every successful
        /// case the context becomes the active one, the viewer is placed in that context's
        /// container and the pane is made visible.
        /// </summary>
        internal ImageViewerControl GetOrCreateImageViewer(bool createIfMissing = false, bool applyState = true)
        {
            var viewerContext = EnsureViewerPaneForActiveWindow(createIfMissing);

            if (viewerContext == null)
            {
                return null;
            }

            var viewer = viewerContext.Viewer;

            if (viewer == null || viewer.IsDisposed)
            {
                if (!createIfMissing)
                {
                    return null;
                }

                viewer = new ImageViewerControl();
                viewerContext.Viewer = viewer;
                EnsureSnipEventHooked(viewer);
                ApplyUserPreferencesToViewer(viewer);
                ApplyNavigationThemeToViewers(_useDarkIcons);
            }

            SetActiveInternalContext(viewerContext);

            // Reparents only when needed. The viewer is removed from its old parent first, because
            // a control can only have one parent.
            if (!ReferenceEquals(viewer.Parent, viewerContext.Container))
            {
                viewer.Parent?.Controls.Remove(viewer);
                // Removes every other child from the container so the docked viewer is its only
                // content.
                viewerContext.Container.Controls.Clear();
                viewer.Dock = DockStyle.Fill;
                viewerContext.Container.Controls.Add(viewer);
            }

            viewerContext.Pane.Visible = true;

            // applyState lets callers skip EnsureViewerState. ThisAddIn may be null, and then no
            // state is applied.
            if (applyState)
            {
                Globals.ThisAddIn?.EnsureViewerState(viewer);
            }

            return viewer;
        }

        /// <summary>
        /// Prefers the external viewer while it is flagged active and still alive. Otherwise it
        /// falls back to the active window's viewer, creating it if needed; it still returns null
        /// when no pane context exists.
        /// </summary>
        private ImageViewerControl GetActiveViewer()
        {
            if (_isExternalViewerActive && _externalViewer != null && !_externalViewer.IsDisposed)
            {
                return _externalViewer;
            }

            return GetOrCreateImageViewer(true, true);
        }

        /// <summary>
        /// Unlike GetOrCreateImageViewer, an existing viewer is returned without reparenting or
        /// changing the active context, and the pane is shown only when ensureVisible is true. Only
        /// the missing-context case is traced.
        /// </summary>
        internal ImageViewerControl GetViewerForActiveWindow(bool createIfMissing = false, bool applyState = false, bool ensureVisible = false)
        {
            var viewerContext = EnsureViewerPaneForActiveWindow(createIfMissing);

            if (viewerContext == null)
            {
                TraceViewerRouting($"GetViewerForActiveWindow:no-context create={createIfMissing} apply={applyState} visible={ensureVisible}", null);
                return null;
            }

            var viewer = viewerContext.Viewer;

            if (viewer == null || viewer.IsDisposed)
            {
                if (!createIfMissing)
                {
                    return null;
                }

                // Creation goes through GetOrCreateImageViewer. The context is then looked up
                // again without creating, and the stored viewer is used, falling back to the one
                // just returned.
                viewer = GetOrCreateImageViewer(true, applyState);
                viewerContext = EnsureViewerPaneForActiveWindow(false);
                viewer = viewerContext?.Viewer ?? viewer;
            }
            else if (applyState)
            {
                Globals.ThisAddIn?.EnsureViewerState(viewer);
            }

            if (ensureVisible)
            {
                if (viewerContext?.Pane != null)
                {
                    viewerContext.Pane.Visible = true;
                }
            }

            return viewer;
        }

        /// <summary>
        /// Refreshes the viewer's user preferences first and then its PDF image OCR setting. A null
        /// viewer is ignored.
        /// </summary>
        private void ApplyUserPreferencesToViewer(ImageViewerControl viewer)
        {
            if (viewer == null)
            {
                return;
            }

            viewer.RefreshUserPreferences();
            viewer.ApplyPdfImageOcrSetting();
        }

        /// <summary>
        /// Records a mode change reported by a viewer. For a viewer with a pane context only that
        /// context's flags change, and the ribbon is synced from them only when the viewer is
        /// _viewer. For any other viewer the global flags and ribbon toggles are set directly and
        /// labels refreshed. In both cases activation clears every mode first, so at most one stays
        /// on. For example, text active followed by "table active" leaves only table set.
        /// </summary>
        private void ImageViewer_SnipModeChanged(object sender, SnipModeChangedEventArgs e)
        {
            if (e == null || string.IsNullOrEmpty(e.SnipKey))
            {
                return;
            }

            var viewer = sender as ImageViewerControl;
            var viewerContext = GetContextForViewer(viewer);
            if (viewerContext != null)
            {
                // Deactivation does not clear the others; only the named mode is turned off below.
                if (e.IsActive)
                {
                    viewerContext.SnipTextActive = false;
                    viewerContext.SnipTableActive = false;
                    viewerContext.SnipErrorActive = false;
                    viewerContext.SnipTickActive = false;
                    viewerContext.SnipSumActive = false;
                    viewerContext.SnipOmitActive = false;
                    viewerContext.SnipNoteActive = false;
                    viewerContext.SnipRedactActive = false;
                }

                switch (e.SnipKey)
                {
                    case SnipTextKey:
                        viewerContext.SnipTextActive = e.IsActive;
                        break;
                    case SnipTableKey:
                        viewerContext.SnipTableActive = e.IsActive;
                        break;
                    case SnipErrorKey:
                        viewerContext.SnipErrorActive = e.IsActive;
                        break;
                    case SnipTickKey:
                        viewerContext.SnipTickActive = e.IsActive;
                        break;
                    case SnipSumKey:
                        viewerContext.SnipSumActive = e.IsActive;
                        break;
                    case SnipOmitKey:
                        viewerContext.SnipOmitActive = e.IsActive;
                        break;
                    case SnipNoteKey:
                        viewerContext.SnipNoteActive = e.IsActive;
                        break;
                    case SnipRedactKey:
                        viewerContext.SnipRedactActive = e.IsActive;
                        break;
                }

                if (ReferenceEquals(viewer, _viewer))
                {
                    SyncSnipControlsFromContext(viewerContext);
                }

                // Returns early, so context-owned viewers never touch the global flags or labels
                // here.
                return;
            }

            // ClearSnipButtonStates already refreshes labels, so an activation refreshes them
            // twice.
            if (e.IsActive)
            {
                ClearSnipButtonStates();
            }

            switch (e.SnipKey)
            {
                case SnipTextKey:
                    _snipTextActive = e.IsActive;
                    snipText.Checked = e.IsActive;
                    break;
                case SnipTableKey:
                    _snipTableActive = e.IsActive;
                    snipTable.Checked = e.IsActive;
                    break;
                case SnipErrorKey:
                    errorSnip.Checked = e.IsActive;
                    break;
                case SnipTickKey:
                    tickSnip.Checked = e.IsActive;
                    break;
                case SnipSumKey:
                    _sumSnipActive = e.IsActive;
                    sumSnip.Checked = e.IsActive;
                    break;
                case SnipOmitKey:
                    omitSnip.Checked = e.IsActive;
                    break;
                case SnipNoteKey:
                    addNote.Checked = e.IsActive;
                    break;
                case SnipRedactKey:
                    redactSnip.Checked = e.IsActive;
                    break;
            }

            UpdateSnipRunningLabels();
        }

        /// <summary>
        /// Turns every mode off, both the private flags and the ribbon toggles, and then refreshes
        /// labels and toolbars.
        /// </summary>
        private void ClearSnipButtonStates()
        {
            _snipTextActive = false;
            snipText.Checked = false;
            _snipTableActive = false;
            snipTable.Checked = false;
            errorSnip.Checked = false;
            tickSnip.Checked = false;
            _sumSnipActive = false;
            sumSnip.Checked = false;
            omitSnip.Checked = false;
            addNote.Checked = false;
            redactSnip.Checked = false;
            UpdateSnipRunningLabels();
        }

        /// <summary>
        /// Counts OCR requests per snip type so labels can show "running" and cancel stays enabled.
        /// Events are taken only from _viewer, or from _externalViewer while it is active; others
        /// are dropped. Keys without a counter return without a refresh.
        /// </summary>
        private void ImageViewer_OcrRequestStateChanged(object sender, OcrRequestStateChangedEventArgs e)
        {
            if (e == null || string.IsNullOrWhiteSpace(e.SnipKey))
            {
                return;
            }

            var sourceViewer = sender as ImageViewerControl;
            var isInternalSource = ReferenceEquals(sourceViewer, _viewer);
            var isExternalSource = _isExternalViewerActive && ReferenceEquals(sourceViewer, _externalViewer);
            if (!isInternalSource && !isExternalSource)
            {
                return;
            }

            switch (e.SnipKey)
            {
                case SnipTextKey:
                    // Start adds one and finish subtracts one, with a floor of zero. For example
                    // two starts and three finishes give 1, 2, 1, 0, 0, so an extra finish never
                    // drives the counter negative.
                    _snipTextPendingRequests = e.IsRunning
                        ? _snipTextPendingRequests + 1
                        : Math.Max(0, _snipTextPendingRequests - 1);
                    break;
                case SnipTableKey:
                    _snipTablePendingRequests = e.IsRunning
                        ? _snipTablePendingRequests + 1
                        : Math.Max(0, _snipTablePendingRequests - 1);
                    break;
                case SnipErrorKey:
                    _errorSnipPendingRequests = e.IsRunning
                        ? _errorSnipPendingRequests + 1
                        : Math.Max(0, _errorSnipPendingRequests - 1);
                    break;
                case SnipTickKey:
                    _tickSnipPendingRequests = e.IsRunning
                        ? _tickSnipPendingRequests + 1
                        : Math.Max(0, _tickSnipPendingRequests - 1);
                    break;
                case SnipSumKey:
                    _sumSnipPendingRequests = e.IsRunning
                        ? _sumSnipPendingRequests + 1
                        : Math.Max(0, _sumSnipPendingRequests - 1);
                    break;
                default:
                    return;
            }

            UpdateSnipRunningLabels();
        }

        /// <summary>
        /// Central refresh called after nearly every state change. It sets the running suffix on
        /// the three counted ribbon labels, then the toggle labels, then the shared header and the
        /// external toolbar.
        /// </summary>
        private void UpdateSnipRunningLabels()
        {
            snipText.Label = BuildSnipLabel(LabelTextCut, _snipTextPendingRequests);
            snipTable.Label = BuildSnipLabel(LabelTableCut, _snipTablePendingRequests);
            sumSnip.Label = BuildSnipLabel(LabelSumCut, _sumSnipPendingRequests);
            UpdateToggleButtonLabels();
            UpdateSharedSnipHeaderControls();
        }

        /// <summary>
        /// Reapplies all ribbon labels in the current language. The license button text depends on
        /// _isLicensed, and the process-images label comes from its mode text. Tooltips are
        /// reapplied last.
        /// </summary>
        private void ApplyLocalizedRibbonLabels()
        {
            import.Label = LabelImport;
            toggleViewer.Label = LabelToggleViewer;
            docSync.Label = LabelDocSync;
            findSums.Label = LabelFindSums;
            multiDocExtract.Label = LabelMultiDocExtract;
            aiExtractButton.Label = LabelAiExtract;
            excelAgentButton.Label = LabelExcelAgent;
            workProgramButton.Label = LabelWorkProgram;
            evidenceReviewButton.Label = LabelEvidenceReview;
            exportSplit.Label = LabelExport;
            learnButton.Label = LabelLearn;
            removeSplit.Label = LabelRemove;
            removeChoose.Label = LabelRemoveChoose;
            removeNoSnips.Label = LabelRemoveNoSnips;
            removeNoExceptionSnips.Label = LabelRemoveNoExceptionSnips;
            settingsButton.Label = LabelSettings;
            licenseButton.Label = _isLicensed ? LabelLicenseManage : LabelLicenseActivate;
            processImagesRibbon.Label = GetProcessImagesModeLabel();
            undoCysaFen.Label = LabelUndoCysaFen;
            redoCysaFen.Label = LabelRedoCysaFen;
            ApplyRibbonToolTips();
        }

        /// <summary>
        /// Rebuilds labels for the plain on/off toggles and the external-viewer toggle from their
        /// base text.
        /// </summary>
        private void UpdateToggleButtonLabels()
        {
            errorSnip.Label = BuildToggleLabel(LabelErrorCut, errorSnip.Checked);
            tickSnip.Label = BuildToggleLabel(LabelTickCut, tickSnip.Checked);
            omitSnip.Label = BuildToggleLabel(LabelOmitCut, omitSnip.Checked);
            addNote.Label = BuildToggleLabel(LabelNoteCut, addNote.Checked);
            redactSnip.Label = BuildToggleLabel(LabelRedactCut, redactSnip.Checked);
            extViewer.Label = BuildToggleLabel(ExtViewerLabel, extViewer.Checked);
        }

        /// <summary>
        /// Appends a localized running marker when at least one request is pending. The count
        /// itself is not shown, so 1 and 3 give the same label, for example "&lt;base&gt;
        /// (running...)".
        /// </summary>
        private static string BuildSnipLabel(string baseLabel, int pendingRequests)
        {
            if (pendingRequests <= 0)
            {
                return baseLabel;
            }

            return $"{baseLabel} {T("(running...)", "(laeuft...)", "(bezig...)")}";
        }

        /// <summary>
        /// Returns the base label as given; the on state does not change the text.
        /// </summary>
        private static string BuildToggleLabel(string baseLabel, bool isOn)
        {
            return baseLabel;
        }

        /// <summary>
        /// Removing before adding keeps exactly one subscription per event, even if this runs
        /// several times on the same viewer. In .NET, removing a handler that was never added does
        /// nothing.
        /// </summary>
        private void EnsureSnipEventHooked(ImageViewerControl viewer)
        {
            if (viewer == null)
            {
                return;
            }

            viewer.SnipModeChanged -= ImageViewer_SnipModeChanged;
            viewer.SnipModeChanged += ImageViewer_SnipModeChanged;
            viewer.OcrRequestStateChanged -= ImageViewer_OcrRequestStateChanged;
            viewer.OcrRequestStateChanged += ImageViewer_OcrRequestStateChanged;
        }

        /// <summary>
        /// Runs a toggle-style snip command. The button's current Checked value decides between
        /// enable and disable, so the caller must set Checked before calling. With no viewer
        /// available the toggle is reset to off and the user is told to open an image first.
        /// </summary>
        private void HandleSnipToggle(RibbonToggleButton button, Action<ImageViewerControl> enableAction, string label)
        {
            var viewer = GetActiveViewer();
            if (viewer == null)
            {
                button.Checked = false;
                UpdateSnipRunningLabels();
                MessageBox.Show("Please open an image first using 'Add image' button.", label, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }

            if (button.Checked)
            {
                enableAction?.Invoke(viewer);
            }
            else
            {
                // Turning a toggle off disables whatever snip mode the viewer has, not only the
                // mode of this button.
                viewer.DisableSnipMode();
            }

            UpdateSnipRunningLabels();
        }

        /// <summary>
        /// One-shot variant with no toggle state. It runs the action on the active viewer, or shows
        /// the same message, and does not refresh labels.
        /// </summary>
        private void HandleSnipCommand(Action<ImageViewerControl> enableAction, string label)
        {
            var viewer = GetActiveViewer();
            if (viewer == null)
            {
                MessageBox.Show("Please open an image first using 'Add image' button.", label, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }

            enableAction?.Invoke(viewer);
        }

        /// <summary>
        /// Omit uses the toggle path, so its Checked value must already reflect the user's choice.
        /// </summary>
        private void omitSnip_Click(object sender, RibbonControlEventArgs e)
        {
            HandleSnipToggle(omitSnip, viewer => viewer.EnableOmitMode(), LabelOmitCut);
        }

        /// <summary>
        /// Undo goes through the singleton undo service. When nothing is pending the user gets a
        /// message and the service is not called.
        /// </summary>
        private void undoCysaFen_Click(object sender, RibbonControlEventArgs e)
        {
            if (!CysaFenSnipUndoService.Instance.HasPending)
            {
                MessageBox.Show(
                    "There is no CysaFen snip to undo in this workbook.",
                    "Undo Cut",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            CysaFenSnipUndoService.Instance.UndoLastSnip();
        }

        /// <summary>
        /// Mirrors undo, using the service's separate redo pending state.
        /// </summary>
        private void redoCysaFen_Click(object sender, RibbonControlEventArgs e)
        {
            if (!CysaFenSnipUndoService.Instance.HasRedoPending)
            {
                MessageBox.Show(
                    "There is no CysaFen snip to redo in this workbook.",
                    "Redo Cut",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            CysaFenSnipUndoService.Instance.RedoLastSnip();
        }

        /// <summary>
        /// Redact follows the same toggle path as omit, with its own enable action and label.
        /// </summary>
        private void redactSnip_Click(object sender, RibbonControlEventArgs e)
        {
            HandleSnipToggle(redactSnip, viewer => viewer.EnableRedactMode(), LabelRedactCut);
        }
    }
}
