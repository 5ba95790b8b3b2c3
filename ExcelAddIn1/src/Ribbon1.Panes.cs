/*
 * Ribbon click handlers open, reuse and tear down these AI and review windows: the AI extraction
 * form, the Excel Agent task pane, the Autopilot work program, Evidence Review, Document Sync, the
 * Learn form, document import and the viewer pane. Each docked pane records the handle of the
 * Excel window it was added to, and is closed and rebuilt when a different window with a known
 * handle is active. For the work program and Doc Sync, a saved setting chooses between a docked
 * task pane and a floating form, and each mode switch rewrites that setting. Suppress flags are
 * raised around programmatic closes of the floating forms, so those closes are not handled as the
 * user closing the window. Docked widths are saved to settings, kept between 320 and 1600, and
 * default to 560.
 */
using Docnet.Core;
using Docnet.Core.Exceptions;
using Docnet.Core.Models;
using Microsoft.CSharp;
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Interop.Word;
using Microsoft.Office.Tools;
using Microsoft.Office.Tools.Ribbon;
using Microsoft.VisualStudio.Tools.Applications.Runtime;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using Button = System.Windows.Forms.Button;
using ButtonBorderStyle = System.Windows.Forms.ButtonBorderStyle;
using Cursor = System.Windows.Forms.Cursor;
using Cursors = System.Windows.Forms.Cursors;
using DataGridView = System.Windows.Forms.DataGridView;
using DataGridViewRow = System.Windows.Forms.DataGridViewRow;
using DataObject = System.Windows.Forms.DataObject;
using DialogResult = System.Windows.Forms.DialogResult;
using HorizontalAlignment = System.Windows.Forms.HorizontalAlignment;
using IWin32Window = System.Windows.Forms.IWin32Window;
using KeyEventArgs = System.Windows.Forms.KeyEventArgs;
using Keys = System.Windows.Forms.Keys;
using Label = System.Windows.Forms.Label;
using ListBox = System.Windows.Forms.ListBox;
using MessageBox = System.Windows.Forms.MessageBox;
using MessageBoxButtons = System.Windows.Forms.MessageBoxButtons;
using MessageBoxDefaultButton = System.Windows.Forms.MessageBoxDefaultButton;
using MessageBoxIcon = System.Windows.Forms.MessageBoxIcon;
using MouseButtons = System.Windows.Forms.MouseButtons;
using OpenFileDialog = System.Windows.Forms.OpenFileDialog;
using Panel = System.Windows.Forms.Panel;
using RadioButton = System.Windows.Forms.RadioButton;
using SaveFileDialog = System.Windows.Forms.SaveFileDialog;
using ScrollBars = System.Windows.Forms.ScrollBars;
using TextBox = System.Windows.Forms.TextBox;
using Timer = System.Windows.Forms.Timer;

namespace ExcelAddIn1
{
    public partial class Ribbon1 : RibbonBase
    {
        /// <summary>
        /// Opens or focuses the AI extraction form. It checks three things in order before doing
        /// so: the ribbon flag, the "ai" license feature and at least one loaded document. Only one
        /// form instance is kept, in _aiExtractionForm.
        /// </summary>
        private void aiExtractButton_Click(object sender, RibbonControlEventArgs e)
        {
            // When the ribbon flag is off, the click is ignored and no message is shown.
            if (!AiExtractRibbonEnabled)
            {
                return;
            }

            // A valid license alone is not enough; the license must also list the "ai" feature.
            if (!_licenseService.IsLicensed || !_licenseService.HasFeature("ai"))
            {
                MessageBox.Show(
                    "Your CysaFen license does not include AI features.",
                    LabelAiExtract,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            var viewer = GetActiveViewer();
            if (viewer == null || viewer.DocumentManager == null || viewer.DocumentManager.Count == 0)
            {
                MessageBox.Show(
                    "Please load at least one document before running AI Extract.",
                    LabelAiExtract,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // A new form is built when there is none, when the old one is disposed, or when
            // MatchesContext returns false for the active viewer's document manager and viewer.
            if (_aiExtractionForm == null || _aiExtractionForm.IsDisposed || !_aiExtractionForm.MatchesContext(viewer.DocumentManager, viewer))
            {
                // The old form is closed before the new form is assigned to the field. If closing
                // raises FormClosed, the old form's handler then sets the field to null before the
                // replacement is stored, not after.
                if (_aiExtractionForm != null && !_aiExtractionForm.IsDisposed)
                {
                    var previousForm = _aiExtractionForm;
                    previousForm.Close();
                    previousForm.Dispose();
                }

                _aiExtractionForm = new AiExtractionForm(viewer.DocumentManager, viewer);
                // Setting the field to null here lets the next click build a fresh form instead of
                // reusing a closed one.
                _aiExtractionForm.FormClosed += (s, args) =>
                {
                    _aiExtractionForm = null;
                };
                // The theme pass runs only when a form was just created, not when an existing one
                // is reused.
                ApplyNavigationThemeToViewers(_useDarkIcons);
            }

            // A hidden form is shown. A visible form is restored if minimized, then brought to the
            // front and activated.
            if (!_aiExtractionForm.Visible)
            {
                _aiExtractionForm.Show();
            }
            else
            {
                if (_aiExtractionForm.WindowState == FormWindowState.Minimized)
                {
                    _aiExtractionForm.WindowState = FormWindowState.Normal;
                }

                _aiExtractionForm.BringToFront();
                _aiExtractionForm.Activate();
            }
        }

        /// <summary>
        /// Excel Agent accepts either the "ai" or the "personalAI" license feature. Any exception
        /// thrown while building the pane is shown as an error message instead of escaping the
        /// ribbon callback.
        /// </summary>
        private void excelAgentButton_Click(object sender, RibbonControlEventArgs e)
        {
            if (!_licenseService.IsLicensed || !(_licenseService.HasFeature("ai") || _licenseService.HasFeature("personalAI")))
            {
                MessageBox.Show(
                    "Your CysaFen license does not include AI or Personal AI.",
                    LabelExcelAgent,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            var viewer = GetActiveViewer();
            if (viewer == null || viewer.DocumentManager == null || viewer.DocumentManager.Count == 0)
            {
                MessageBox.Show(
                    "Please load at least one document before running Excel Agent.",
                    LabelExcelAgent,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            try
            {
                ShowExcelAgentPane();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Excel Agent could not be opened: " + ex.Message,
                    LabelExcelAgent,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Task panes are tied to one Excel window. The window handle the pane was created for is
        /// compared with the active one. For example, a pane created for handle 0x1A while handle
        /// 0x2B is active is closed and rebuilt. If either handle is 0 (unknown), the existing pane
        /// is kept.
        /// </summary>
        private void ShowExcelAgentPane()
        {
            var activeWindow = GetActiveExcelWindow();
            var activeHwnd = GetWindowHwndSafe(activeWindow);
            if (_agentPane != null &&
                _agentPaneWindowHwnd != 0 &&
                activeHwnd != 0 &&
                _agentPaneWindowHwnd != activeHwnd)
            {
                CloseExcelAgentPane();
            }

            if (_agentPaneControl == null || _agentPaneControl.IsDisposed)
            {
                // The control receives the GetActiveViewer delegate itself, not a viewer instance,
                // so it can look up the active viewer whenever it needs one.
                _agentPaneControl = new AgentTaskPaneControl(GetActiveViewer);
            }

            // The theme is applied on every show, so a reused control picks up a theme change made
            // since it was created.
            _agentPaneControl.ApplyTheme(_useDarkIcons, GetNavigationThemeColor(_useDarkIcons));

            if (_agentPane == null)
            {
                // When no active window is available, the pane is added without a window argument.
                _agentPane = activeWindow != null
                    ? Globals.ThisAddIn.CustomTaskPanes.Add(_agentPaneControl, LabelExcelAgent, activeWindow)
                    : Globals.ThisAddIn.CustomTaskPanes.Add(_agentPaneControl, LabelExcelAgent);
                _agentPane.VisibleChanged += AgentPane_VisibleChanged;
                // The width of 480 is set only when the pane is created, so a width the user set
                // by resizing is kept on later shows.
                _agentPane.Width = 480;
                _agentPaneWindowHwnd = activeHwnd;
            }

            // The context is refreshed (with input focus requested) before the pane becomes
            // visible, and the entrance animation starts after it is visible.
            _agentPaneControl.RefreshContext(focusInput: true);
            _agentPane.Visible = true;
            _agentPaneControl.AnimateEntrance();
        }

        /// <summary>
        /// Hiding the agent pane, for example with its close button, tears it down completely. Show
        /// events are ignored, as are events from a pane that is no longer the current _agentPane.
        /// Removal is deferred through BeginInvoke so it does not run inside the pane's own
        /// VisibleChanged event.
        /// </summary>
        private void AgentPane_VisibleChanged(object sender, EventArgs e)
        {
            var pane = sender as CustomTaskPane;
            if (pane == null || pane.Visible || !ReferenceEquals(pane, _agentPane))
            {
                return;
            }

            var control = _agentPaneControl;
            // BeginInvoke needs a live window handle. Without one, or if BeginInvoke throws,
            // removal runs immediately instead.
            if (control == null || control.IsDisposed || !control.IsHandleCreated)
            {
                RemoveHiddenAgentPane(pane, control);
                return;
            }

            try
            {
                control.BeginInvoke((MethodInvoker)(() => RemoveHiddenAgentPane(pane, control)));
            }
            catch
            {
                RemoveHiddenAgentPane(pane, control);
            }
        }

        /// <summary>
        /// The identity check is repeated because the deferred call may run after the pane has
        /// already been replaced or closed. Each teardown step has its own try so that one failing
        /// step cannot stop the fields from being reset.
        /// </summary>
        private void RemoveHiddenAgentPane(CustomTaskPane pane, AgentTaskPaneControl control)
        {
            if (!ReferenceEquals(pane, _agentPane))
            {
                return;
            }

            try
            {
                pane.VisibleChanged -= AgentPane_VisibleChanged;
            }
            catch
            {
            }

            try
            {
                Globals.ThisAddIn.CustomTaskPanes.Remove(pane);
            }
            catch
            {
            }

            try
            {
                control?.Dispose();
            }
            catch
            {
            }

            // Clearing all three fields makes the next ShowExcelAgentPane build a new control and
            // a new pane.
            _agentPane = null;
            _agentPaneControl = null;
            _agentPaneWindowHwnd = 0;
        }

        /// <summary>
        /// Unconditional teardown, used when the agent pane must move to another window. The
        /// VisibleChanged handler is detached first, so removing the pane cannot lead back into
        /// AgentPane_VisibleChanged and a second removal.
        /// </summary>
        private void CloseExcelAgentPane()
        {
            if (_agentPane != null)
            {
                try { _agentPane.VisibleChanged -= AgentPane_VisibleChanged; } catch { }
                try { Globals.ThisAddIn.CustomTaskPanes.Remove(_agentPane); } catch { }
            }

            try { _agentPaneControl?.Dispose(); } catch { }

            _agentPane = null;
            _agentPaneControl = null;
            _agentPaneWindowHwnd = 0;
        }

        /// <summary>
        /// The license message is localized through UiLocalization.T. Failures while opening
        /// Autopilot are reported instead of thrown.
        /// </summary>
        private void workProgramButton_Click(object sender, RibbonControlEventArgs e)
        {
            if (!_licenseService.IsLicensed || !_licenseService.HasFeature("ai"))
            {
                MessageBox.Show(
                    UiLocalization.T("Your CysaFen license does not include AI features.", "Ihre CysaFen-Lizenz enthaelt keine AI-Funktionen.", "Uw CysaFen-licentie bevat geen AI-functies."),
                    LabelWorkProgram,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            try
            {
                OpenWorkProgram();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Unable to open Autopilot: " + ex.Message,
                    LabelWorkProgram,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// The saved WorkProgramOpenDocked setting chooses between the docked pane and the floating
        /// form.
        /// </summary>
        private void OpenWorkProgram()
        {
            if (Properties.Settings.Default.WorkProgramOpenDocked)
            {
                ShowDockedWorkProgramPane();
                return;
            }

            ShowFloatingWorkProgramForm();
        }

        /// <summary>
        /// Shows the work program as a right-docked pane. First it closes and disposes any floating
        /// form, with its handlers detached and the suppress flag raised. The finally block always
        /// clears the flag and the field, even if closing throws.
        /// </summary>
        private void ShowDockedWorkProgramPane()
        {
            if (_workProgramForm != null && !_workProgramForm.IsDisposed)
            {
                _suppressWorkProgramFloatingClosePreferenceUpdate = true;
                try
                {
                    _workProgramForm.DockModeToggleRequested -= WorkProgramForm_DockModeToggleRequested;
                    _workProgramForm.FormClosed -= WorkProgramForm_FormClosed;
                    _workProgramForm.Close();
                    _workProgramForm.Dispose();
                }
                catch
                {
                }
                finally
                {
                    _suppressWorkProgramFloatingClosePreferenceUpdate = false;
                    _workProgramForm = null;
                }
            }

            var activeWindow = GetActiveExcelWindow();
            var activeHwnd = GetWindowHwndSafe(activeWindow);
            // The pane is rebuilt for a new Excel window using the same handle rule as the agent
            // pane.
            if (_workProgramPane != null &&
                _workProgramPaneWindowHwnd != 0 &&
                activeHwnd != 0 &&
                _workProgramPaneWindowHwnd != activeHwnd)
            {
                CloseDockedWorkProgramPane();
            }

            if (_workProgramPaneControl == null || _workProgramPaneControl.IsDisposed)
            {
                _workProgramPaneControl = new WorkProgramTaskPaneControl(GetActiveViewer, true, true);
                // The dock toggle on the pane control switches to floating mode. This handler is
                // detached in CloseDockedWorkProgramPane.
                _workProgramPaneControl.DockModeToggleRequested += WorkProgramPaneControl_DockModeToggleRequested;
            }

            _workProgramPaneControl.ApplyTheme(_useDarkIcons, GetNavigationThemeColor(_useDarkIcons));

            if (_workProgramPane == null)
            {
                _workProgramPane = activeWindow != null
                    ? Globals.ThisAddIn.CustomTaskPanes.Add(_workProgramPaneControl, LabelWorkProgram, activeWindow)
                    : Globals.ThisAddIn.CustomTaskPanes.Add(_workProgramPaneControl, LabelWorkProgram);
                // The saved width is read and clamped only when the pane is created.
                // VisibleChanged then saves the current width each time visibility changes.
                _workProgramPane.Width = GetSavedWorkProgramDockedWidth();
                _workProgramPane.DockPosition = Microsoft.Office.Core.MsoCTPDockPosition.msoCTPDockPositionRight;
                _workProgramPane.VisibleChanged += WorkProgramPane_VisibleChanged;
                _workProgramPaneWindowHwnd = activeHwnd;
            }

            // Tasks are refreshed before the pane becomes visible, and the docked preference is
            // recorded afterwards.
            _workProgramPaneControl.RefreshTasks();
            _workProgramPane.Visible = true;
            SetWorkProgramOpenDockedDefault(openDocked: true);
        }

        /// <summary>
        /// Shows the work program as a floating form. Any docked pane is closed first with
        /// rememberDockedPreference false, which records the floating preference.
        /// </summary>
        private void ShowFloatingWorkProgramForm()
        {
            if (_workProgramPane != null)
            {
                CloseDockedWorkProgramPane(rememberDockedPreference: false);
            }

            if (_workProgramForm == null || _workProgramForm.IsDisposed)
            {
                // The FormClosed hook clears _workProgramForm when the user closes the form, so
                // the next open builds a new form.
                _workProgramForm = new WorkProgramForm(GetActiveViewer);
                _workProgramForm.DockModeToggleRequested += WorkProgramForm_DockModeToggleRequested;
                _workProgramForm.FormClosed += WorkProgramForm_FormClosed;
                _workProgramForm.ApplyTheme(_useDarkIcons, GetNavigationThemeColor(_useDarkIcons));
            }

            _workProgramForm.RefreshTasks();

            if (!_workProgramForm.Visible)
            {
                // When the Excel window handle is known, the form is shown owned by that window
                // through NativeWindowOwner, so it stays in front of Excel. Otherwise it is shown
                // unowned.
                var hwnd = GetWindowHwndSafe(GetActiveExcelWindow());
                if (hwnd != 0)
                {
                    _workProgramForm.Show(new NativeWindowOwner(new IntPtr(hwnd)));
                }
                else
                {
                    _workProgramForm.Show();
                }
            }
            else
            {
                // An already visible form is restored from minimized and brought forward instead
                // of being shown again.
                if (_workProgramForm.WindowState == FormWindowState.Minimized)
                {
                    _workProgramForm.WindowState = FormWindowState.Normal;
                }

                _workProgramForm.BringToFront();
                _workProgramForm.Activate();
            }

            SetWorkProgramOpenDockedDefault(openDocked: false);
        }

        /// <summary>
        /// Switches from docked to floating. The floating preference is written before the pane is
        /// disposed, and written again by CloseDockedWorkProgramPane(false).
        /// </summary>
        private void WorkProgramPaneControl_DockModeToggleRequested(object sender, EventArgs e)
        {
            SetWorkProgramOpenDockedDefault(openDocked: false);
            CloseDockedWorkProgramPane(rememberDockedPreference: false);
            ShowFloatingWorkProgramForm();
        }

        /// <summary>
        /// Switches from floating to docked. ShowDockedWorkProgramPane already disposes the current
        /// floating form when this form is the one stored. The later check closes the form only if
        /// it is still undisposed and still the stored instance. The suppress flag is reset in
        /// finally even if Close throws.
        /// </summary>
        private void WorkProgramForm_DockModeToggleRequested(object sender, EventArgs e)
        {
            var form = sender as WorkProgramForm;
            if (form == null || form.IsDisposed)
            {
                return;
            }

            SetWorkProgramOpenDockedDefault(openDocked: true);
            ShowDockedWorkProgramPane();

            if (!form.IsDisposed && ReferenceEquals(_workProgramForm, form))
            {
                _suppressWorkProgramFloatingClosePreferenceUpdate = true;
                try
                {
                    form.Close();
                }
                finally
                {
                    _suppressWorkProgramFloatingClosePreferenceUpdate = false;
                }
            }
        }

        /// <summary>
        /// Only the form still held in _workProgramForm clears the field. Unless the suppress flag
        /// is set, a close records the floating preference.
        /// </summary>
        private void WorkProgramForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (ReferenceEquals(_workProgramForm, sender))
            {
                _workProgramForm = null;
                if (!_suppressWorkProgramFloatingClosePreferenceUpdate)
                {
                    SetWorkProgramOpenDockedDefault(openDocked: false);
                }
            }
        }

        /// <summary>
        /// Saves the width on each show and hide. SaveWorkProgramDockedWidth ignores a non-positive
        /// width, so a pane reporting 0 does not overwrite the saved value.
        /// </summary>
        private void WorkProgramPane_VisibleChanged(object sender, EventArgs e)
        {
            if (_workProgramPane != null)
            {
                SaveWorkProgramDockedWidth(_workProgramPane.Width);
            }
        }

        /// <summary>
        /// The value passed in is written as the docked preference. With the default of true,
        /// closing the pane leaves the next open docked; with false, it records floating.
        /// </summary>
        private void CloseDockedWorkProgramPane(bool rememberDockedPreference = true)
        {
            if (_workProgramPaneControl != null)
            {
                // The toggle handler is detached before disposal so a disposed control cannot
                // still trigger a mode switch.
                _workProgramPaneControl.DockModeToggleRequested -= WorkProgramPaneControl_DockModeToggleRequested;
            }

            if (_workProgramPane != null)
            {
                _workProgramPane.VisibleChanged -= WorkProgramPane_VisibleChanged;
                // The width is saved before the pane is removed, while the pane object can still
                // report it.
                SaveWorkProgramDockedWidth(_workProgramPane.Width);
                try
                {
                    Globals.ThisAddIn.CustomTaskPanes.Remove(_workProgramPane);
                }
                catch
                {
                }
            }

            try
            {
                _workProgramPaneControl?.Dispose();
            }
            catch
            {
            }

            // Clearing the fields makes ShowDockedWorkProgramPane build a new control and pane
            // next time.
            _workProgramPane = null;
            _workProgramPaneControl = null;
            _workProgramPaneWindowHwnd = 0;
            SetWorkProgramOpenDockedDefault(rememberDockedPreference);
        }

        /// <summary>
        /// Closes both hosts. Because CloseDockedWorkProgramPane runs with its default, the stored
        /// preference ends as docked. The floating form is closed with its handlers detached and
        /// the suppress flag raised, so its close does not change that preference.
        /// </summary>
        private void CloseWorkProgramPane()
        {
            CloseDockedWorkProgramPane();

            if (_workProgramForm != null && !_workProgramForm.IsDisposed)
            {
                _suppressWorkProgramFloatingClosePreferenceUpdate = true;
                try
                {
                    _workProgramForm.DockModeToggleRequested -= WorkProgramForm_DockModeToggleRequested;
                    _workProgramForm.FormClosed -= WorkProgramForm_FormClosed;
                    _workProgramForm.Close();
                    _workProgramForm.Dispose();
                }
                catch
                {
                }
                finally
                {
                    _suppressWorkProgramFloatingClosePreferenceUpdate = false;
                    _workProgramForm = null;
                }
            }
        }

        /// <summary>
        /// Writes the mode preference and saves settings at once. Any failure is swallowed, so
        /// losing the preference never interrupts the UI action.
        /// </summary>
        private void SetWorkProgramOpenDockedDefault(bool openDocked)
        {
            try
            {
                Properties.Settings.Default.WorkProgramOpenDocked = openDocked;
                Properties.Settings.Default.Save();
            }
            catch
            {
            }
        }

        /// <summary>
        /// A missing, non-positive or unreadable width gives 560. Other values are clamped to
        /// 320..1600: for example 200 becomes 320, 2000 becomes 1600 and 700 stays 700.
        /// </summary>
        private static int GetSavedWorkProgramDockedWidth()
        {
            try
            {
                int width = Properties.Settings.Default.WorkProgramDockedWidth;
                if (width <= 0)
                {
                    return 560;
                }

                return Math.Max(320, Math.Min(1600, width));
            }
            catch
            {
                return 560;
            }
        }

        /// <summary>
        /// Non-positive widths are ignored. Save failures are swallowed, as for the mode
        /// preference.
        /// </summary>
        private static void SaveWorkProgramDockedWidth(int width)
        {
            if (width <= 0)
            {
                return;
            }

            try
            {
                Properties.Settings.Default.WorkProgramDockedWidth = width;
                Properties.Settings.Default.Save();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Any exception thrown while opening Evidence Review is shown as an error message.
        /// </summary>
        private void evidenceReviewButton_Click(object sender, RibbonControlEventArgs e)
        {
            try
            {
                ShowEvidenceReviewPane();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Unable to open Evidence Review: " + ex.Message,
                    LabelEvidenceReview,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// If a floating Evidence Review form exists, it is shown and activated and the docked path
        /// is skipped entirely. Otherwise the docked pane is created or reused, with the same
        /// window-handle rule as the other panes.
        /// </summary>
        private void ShowEvidenceReviewPane()
        {
            if (_evidenceReviewFloatingForm != null && !_evidenceReviewFloatingForm.IsDisposed)
            {
                _evidenceReviewFloatingForm.Show();
                _evidenceReviewFloatingForm.Activate();
                return;
            }

            var activeWindow = GetActiveExcelWindow();
            var activeHwnd = GetWindowHwndSafe(activeWindow);
            if (_evidenceReviewPane != null &&
                _evidenceReviewPaneWindowHwnd != 0 &&
                activeHwnd != 0 &&
                _evidenceReviewPaneWindowHwnd != activeHwnd)
            {
                CloseEvidenceReviewPane();
            }

            if (_evidenceReviewPaneControl == null || _evidenceReviewPaneControl.IsDisposed)
            {
                // A new control gets the dock toggle handler. That toggle moves the control
                // between the docked pane and a floating form.
                _evidenceReviewPaneControl = new EvidenceReviewTaskPaneControl(GetActiveViewer);
                _evidenceReviewPaneControl.DockModeToggleRequested += EvidenceReviewPaneControl_DockModeToggleRequested;
            }

            _evidenceReviewPaneControl.ApplyTheme(_useDarkIcons, GetNavigationThemeColor(_useDarkIcons));
            // The control is put back into docked mode on every show, because the same control
            // class is also hosted in the floating form.
            _evidenceReviewPaneControl.SetDockedMode(true);

            if (_evidenceReviewPane == null)
            {
                _evidenceReviewPane = activeWindow != null
                    ? Globals.ThisAddIn.CustomTaskPanes.Add(_evidenceReviewPaneControl, LabelEvidenceReview, activeWindow)
                    : Globals.ThisAddIn.CustomTaskPanes.Add(_evidenceReviewPaneControl, LabelEvidenceReview);
                // The fixed width of 520 is set only at creation. Unlike the work program and Doc
                // Sync, this width is not saved to settings.
                _evidenceReviewPane.Width = 520;
                _evidenceReviewPaneWindowHwnd = activeHwnd;
            }

            _evidenceReviewPaneControl.RefreshItems();
            _evidenceReviewPane.Visible = true;
        }

        /// <summary>
        /// Refreshes whichever work program and evidence review hosts currently exist, skipping
        /// null or disposed ones. The agent and Doc Sync panes are not refreshed here.
        /// </summary>
        internal void RefreshTaskAndReviewPanes()
        {
            if (_workProgramPaneControl != null && !_workProgramPaneControl.IsDisposed)
            {
                _workProgramPaneControl.RefreshTasks();
            }

            if (_workProgramForm != null && !_workProgramForm.IsDisposed)
            {
                _workProgramForm.RefreshTasks();
            }

            if (_evidenceReviewPaneControl != null && !_evidenceReviewPaneControl.IsDisposed)
            {
                _evidenceReviewPaneControl.RefreshItems();
            }
        }

        /// <summary>
        /// Toggles Evidence Review between docked and floating. If a floating form exists, the view
        /// is docked again. Otherwise the docked pane is removed and the same control is moved into
        /// a new floating form.
        /// </summary>
        private void EvidenceReviewPaneControl_DockModeToggleRequested(object sender, EventArgs e)
        {
            if (_evidenceReviewPaneControl == null || _evidenceReviewPaneControl.IsDisposed)
            {
                return;
            }

            if (_evidenceReviewFloatingForm != null && !_evidenceReviewFloatingForm.IsDisposed)
            {
                DockEvidenceReviewPane();
                return;
            }

            if (_evidenceReviewPane != null)
            {
                try
                {
                    Globals.ThisAddIn.CustomTaskPanes.Remove(_evidenceReviewPane);
                }
                catch
                {
                }
                _evidenceReviewPane = null;
                _evidenceReviewPaneWindowHwnd = 0;
            }

            // If removing the pane left the control disposed, a new control is built and hooked
            // before it is moved into the form.
            if (_evidenceReviewPaneControl.IsDisposed)
            {
                _evidenceReviewPaneControl = new EvidenceReviewTaskPaneControl(GetActiveViewer);
                _evidenceReviewPaneControl.DockModeToggleRequested += EvidenceReviewPaneControl_DockModeToggleRequested;
            }

            // The form is 1120x760 with a minimum of 760x520 and scales with DPI. Its background
            // uses the navigation theme color, or a fixed dark color when none is returned.
            var floatingForm = new System.Windows.Forms.Form
            {
                Text = LabelEvidenceReview,
                StartPosition = FormStartPosition.CenterScreen,
                Size = new Size(1120, 760),
                MinimumSize = new Size(760, 520),
                AutoScaleMode = AutoScaleMode.Dpi,
                ShowIcon = false,
                BackColor = GetNavigationThemeColor(_useDarkIcons) ?? Color.FromArgb(29, 31, 38)
            };

            // On close, the form's handler disposes the control. Closing the floating form
            // therefore ends Evidence Review, and the next open builds a new docked control.
            floatingForm.FormClosed += EvidenceReviewFloatingForm_FormClosed;
            _evidenceReviewFloatingForm = floatingForm;

            // The control is detached from any parent it still has before being added to the form,
            // so it has only one parent.
            _evidenceReviewPaneControl.Parent?.Controls.Remove(_evidenceReviewPaneControl);
            _evidenceReviewPaneControl.Dock = DockStyle.Fill;
            floatingForm.Controls.Add(_evidenceReviewPaneControl);
            // The control is switched to floating mode, themed and refreshed before the form is
            // shown.
            _evidenceReviewPaneControl.SetDockedMode(false);
            _evidenceReviewPaneControl.ApplyTheme(_useDarkIcons, GetNavigationThemeColor(_useDarkIcons));
            _evidenceReviewPaneControl.RefreshItems();

            floatingForm.Show();
        }

        /// <summary>
        /// Closing the floating form runs EvidenceReviewFloatingForm_FormClosed, which clears the
        /// form field and disposes the control. ShowEvidenceReviewPane then takes the docked path
        /// with a new control.
        /// </summary>
        private void DockEvidenceReviewPane()
        {
            var form = _evidenceReviewFloatingForm;
            if (form != null && !form.IsDisposed)
            {
                form.Close();
            }

            ShowEvidenceReviewPane();
        }

        /// <summary>
        /// The handler detaches itself and disposes the moved control. After this,
        /// _evidenceReviewFloatingForm and _evidenceReviewPaneControl are both null.
        /// </summary>
        private void EvidenceReviewFloatingForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            var form = sender as System.Windows.Forms.Form;
            if (form != null)
            {
                form.FormClosed -= EvidenceReviewFloatingForm_FormClosed;
            }

            _evidenceReviewFloatingForm = null;

            if (_evidenceReviewPaneControl != null)
            {
                _evidenceReviewPaneControl.DockModeToggleRequested -= EvidenceReviewPaneControl_DockModeToggleRequested;
                try
                {
                    _evidenceReviewPaneControl.Dispose();
                }
                catch
                {
                }
                _evidenceReviewPaneControl = null;
            }
        }

        /// <summary>
        /// Closes the floating form first; its close handler disposes the control. Then any docked
        /// pane is removed, and a control that is still present is unhooked and disposed. Finally
        /// all evidence review fields are reset.
        /// </summary>
        private void CloseEvidenceReviewPane()
        {
            if (_evidenceReviewFloatingForm != null && !_evidenceReviewFloatingForm.IsDisposed)
            {
                _evidenceReviewFloatingForm.Close();
                _evidenceReviewFloatingForm = null;
            }

            if (_evidenceReviewPane != null)
            {
                try
                {
                    Globals.ThisAddIn.CustomTaskPanes.Remove(_evidenceReviewPane);
                }
                catch
                {
                }
            }

            if (_evidenceReviewPaneControl != null)
            {
                _evidenceReviewPaneControl.DockModeToggleRequested -= EvidenceReviewPaneControl_DockModeToggleRequested;
                try
                {
                    _evidenceReviewPaneControl.Dispose();
                }
                catch
                {
                }
            }

            _evidenceReviewPane = null;
            _evidenceReviewPaneControl = null;
            _evidenceReviewPaneWindowHwnd = 0;
        }

        /// <summary>
        /// Doc Sync needs a viewer with at least one loaded document. The saved DocSyncOpenDocked
        /// setting chooses between the docked pane and the floating form.
        /// </summary>
        private void docSync_Click(object sender, RibbonControlEventArgs e)
        {
            var viewer = GetActiveViewer();
            var manager = viewer?.DocumentManager;
            if (manager == null || manager.Count == 0)
            {
                MessageBox.Show(
                    "Please load documents before running Doc Sync.",
                    "Doc Sync",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            if (Properties.Settings.Default.DocSyncOpenDocked)
            {
                ShowDockedDocSyncPane(manager, viewer);
            }
            else
            {
                ShowFloatingDocSyncForm(manager, viewer);
            }
        }

        /// <summary>
        /// Switches from floating to docked. The form's UI state is captured first so the new
        /// docked pane can restore it. The form is then closed with the suppress flag raised, and
        /// the flag is reset in finally even if Close throws.
        /// </summary>
        private void DocSyncForm_DockModeToggleRequested(object sender, EventArgs e)
        {
            var form = sender as DocSyncForm;
            if (form == null || form.IsDisposed)
            {
                return;
            }

            var state = form.CaptureUiState();
            SetDocSyncOpenDockedDefault(openDocked: true);
            ShowDockedDocSyncPane(form.DocumentManager, form.Viewer, state);

            if (!form.IsDisposed && ReferenceEquals(_docSyncForm, form))
            {
                _suppressDocSyncFloatingClosePreferenceUpdate = true;
                try
                {
                    form.Close();
                }
                finally
                {
                    _suppressDocSyncFloatingClosePreferenceUpdate = false;
                }
            }
        }

        /// <summary>
        /// Shows Doc Sync docked for a document manager and viewer, and returns at once when the
        /// manager is null. The optional state comes from a floating form being switched to docked.
        /// </summary>
        private void ShowDockedDocSyncPane(DocumentManager manager, ImageViewerControl viewer, DocSyncForm.DocSyncUiState state = null)
        {
            if (manager == null)
            {
                return;
            }

            var activeWindow = GetActiveExcelWindow();
            var activeHwnd = GetWindowHwndSafe(activeWindow);
            if (_docSyncPane != null &&
                _docSyncPaneWindowHwnd != 0 &&
                activeHwnd != 0 &&
                _docSyncPaneWindowHwnd != activeHwnd)
            {
                CloseDockedDocSyncPane();
            }

            // A control and pane are built only when one is missing or disposed. An existing
            // control is given the new manager and viewer only when MatchesContext returns false.
            if (_docSyncPane == null || _docSyncPaneControl == null || _docSyncPaneControl.IsDisposed)
            {
                _docSyncPaneControl = new DocSyncTaskPaneControl(manager, viewer);
                _docSyncPaneControl.InnerFormClosed += DocSyncPaneControl_InnerFormClosed;
                _docSyncPaneControl.DockModeToggleRequested += DocSyncPaneControl_DockModeToggleRequested;
                // If adding the pane against the active window throws, the pane is added without a
                // window. An exception from that second Add is not caught here.
                try
                {
                    _docSyncPane = activeWindow != null
                        ? Globals.ThisAddIn.CustomTaskPanes.Add(_docSyncPaneControl, "Document Sync", activeWindow)
                        : Globals.ThisAddIn.CustomTaskPanes.Add(_docSyncPaneControl, "Document Sync");
                }
                catch
                {
                    _docSyncPane = Globals.ThisAddIn.CustomTaskPanes.Add(_docSyncPaneControl, "Document Sync");
                }
                // The saved, clamped width and the right-side dock are set only when the pane is
                // created.
                _docSyncPane.Width = GetSavedDocSyncDockedWidth();
                _docSyncPane.DockPosition = Microsoft.Office.Core.MsoCTPDockPosition.msoCTPDockPositionRight;
                _docSyncPane.VisibleChanged += DocSyncPane_VisibleChanged;

                _docSyncPaneWindowHwnd = activeHwnd;
            }
            else
            {
                if (!_docSyncPaneControl.MatchesContext(manager, viewer))
                {
                    _docSyncPaneControl.UpdateContext(manager, viewer);
                }
            }

            _docSyncPaneControl.ApplyTheme(_useDarkIcons, GetNavigationThemeColor(_useDarkIcons));
            // A captured UI state is applied after the theme, and only when one was passed in.
            if (state != null)
            {
                _docSyncPaneControl.ApplyUiState(state);
            }

            _docSyncPane.Visible = true;
            SetDocSyncOpenDockedDefault(openDocked: true);
        }

        /// <summary>
        /// When the control's inner form closes, the whole docked pane is torn down. The default
        /// close argument leaves the preference as docked.
        /// </summary>
        private void DocSyncPaneControl_InnerFormClosed(object sender, EventArgs e)
        {
            CloseDockedDocSyncPane();
        }

        private void DocSyncPane_VisibleChanged(object sender, EventArgs e)
        {
            if (_docSyncPane != null)
            {
                SaveDocSyncDockedWidth(_docSyncPane.Width);
            }
        }

        /// <summary>
        /// Switches from docked to floating. The UI state, manager and viewer are read before
        /// CloseDockedDocSyncPane, because that call disposes the control they come from.
        /// </summary>
        private void DocSyncPaneControl_DockModeToggleRequested(object sender, EventArgs e)
        {
            if (_docSyncPaneControl == null)
            {
                return;
            }

            var state = _docSyncPaneControl.CaptureUiState();
            var manager = _docSyncPaneControl.DocumentManager;
            var viewer = _docSyncPaneControl.Viewer;

            SetDocSyncOpenDockedDefault(openDocked: false);

            CloseDockedDocSyncPane(false);
            ShowFloatingDocSyncForm(manager, viewer, state);
        }

        /// <summary>
        /// Same teardown as the docked work program: handlers detached, width saved, pane removed,
        /// control disposed, fields reset. The argument is written as the docked preference.
        /// </summary>
        private void CloseDockedDocSyncPane(bool rememberDockedPreference = true)
        {
            if (_docSyncPaneControl != null)
            {
                _docSyncPaneControl.DockModeToggleRequested -= DocSyncPaneControl_DockModeToggleRequested;
                _docSyncPaneControl.InnerFormClosed -= DocSyncPaneControl_InnerFormClosed;
            }

            if (_docSyncPane != null)
            {
                _docSyncPane.VisibleChanged -= DocSyncPane_VisibleChanged;
                SaveDocSyncDockedWidth(_docSyncPane.Width);
                try
                {
                    Globals.ThisAddIn.CustomTaskPanes.Remove(_docSyncPane);
                }
                catch
                {
                }
            }

            try
            {
                _docSyncPaneControl?.Dispose();
            }
            catch
            {
            }

            _docSyncPane = null;
            _docSyncPaneControl = null;
            _docSyncPaneWindowHwnd = 0;
            SetDocSyncOpenDockedDefault(rememberDockedPreference);
        }

        /// <summary>
        /// Persists the Doc Sync mode preference. Any settings failure is swallowed.
        /// </summary>
        private void SetDocSyncOpenDockedDefault(bool openDocked)
        {
            try
            {
                Properties.Settings.Default.DocSyncOpenDocked = openDocked;
                Properties.Settings.Default.Save();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same rule as the work program width: non-positive or unreadable values give 560, and
        /// other values are clamped to 320..1600.
        /// </summary>
        private static int GetSavedDocSyncDockedWidth()
        {
            try
            {
                int width = Properties.Settings.Default.DocSyncDockedWidth;
                if (width <= 0)
                {
                    return 560;
                }

                return Math.Max(320, Math.Min(1600, width));
            }
            catch
            {
                return 560;
            }
        }

        /// <summary>
        /// Non-positive widths are ignored, so a pane reporting 0 keeps the previously saved width.
        /// </summary>
        private static void SaveDocSyncDockedWidth(int width)
        {
            if (width <= 0)
            {
                return;
            }

            try
            {
                Properties.Settings.Default.DocSyncDockedWidth = width;
                Properties.Settings.Default.Save();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Keeps a single Learn form. A visible form is only brought to the front; it is not
        /// restored from minimized as the other floating forms are.
        /// </summary>
        private void learnButton_Click(object sender, RibbonControlEventArgs e)
        {
            if (_learnForm == null || _learnForm.IsDisposed)
            {
                _learnForm = new LearnForm();
                _learnForm.FormClosed += (s, args) =>
                {
                    _learnForm = null;
                };
                ApplyNavigationThemeToViewers(_useDarkIcons);
            }

            if (!_learnForm.Visible)
            {
                _learnForm.Show();
            }
            else
            {
                _learnForm.BringToFront();
            }
        }

        /// <summary>
        /// The active workbook is read before the viewer is created or looked up, and that same
        /// workbook is used for binding and import. When there is no workbook, the viewer-state
        /// binding is skipped and the import still runs with a null workbook. The trace calls
        /// record each step of the routing.
        /// </summary>
        private void import_Click(object sender, RibbonControlEventArgs e)
        {
            var activeWorkbook = Globals.ThisAddIn?.Application?.ActiveWorkbook;
            TraceViewerRouting("import_Click:before-viewer", activeWorkbook);
            var viewer = GetOrCreateImageViewer(createIfMissing: true);
            if (viewer == null)
            {
                TraceViewerRouting("import_Click:no-viewer", activeWorkbook);
                return;
            }

            if (activeWorkbook != null)
            {
                Globals.ThisAddIn?.EnsureViewerStateForWorkbook(activeWorkbook, viewer);
            }

            TraceViewerRouting("import_Click:before-dialog", activeWorkbook);
            viewer.ImportDocumentsFromDialog(null, activeWorkbook);
            TraceViewerRouting("import_Click:after-dialog", activeWorkbook);
        }

        /// <summary>
        /// Hides the viewer pane for the active window if it is visible. A hidden pane is handled
        /// by GetOrCreateImageViewer rather than by setting Visible here. When no pane could be
        /// resolved, nothing happens.
        /// </summary>
        private void toggleViewer_Click(object sender, RibbonControlEventArgs e)
        {
            TraceViewerRouting("toggleViewer_Click:entry", null);
            var context = EnsureViewerPaneForActiveWindow(createIfMissing: true);
            if (context?.Pane == null)
            {
                return;
            }

            if (context.Pane.Visible)
            {
                context.Pane.Visible = false;
                TraceViewerRouting("toggleViewer_Click:hidden", null);
                return;
            }
            
            GetOrCreateImageViewer(createIfMissing: true);
            TraceViewerRouting("toggleViewer_Click:toggled", null);
        }
    }
}
