/*
 * Routes viewer work to the right Excel window and keeps the external viewer window built. Each
 * Excel window handle keys its own InternalViewerContext in _internalViewerContexts, holding a
 * host UserControl, an inner Panel, a custom task pane and possibly a viewer.
 * EnsureViewerPaneForActiveWindow looks up or creates the context for the active window, discards
 * contexts whose controls are disposed, and creates the pane lazily. It then copies the context
 * into the shared _viewer/_viewerPane/_paneHost/_paneViewerContainer fields that the rest of the
 * ribbon uses. A window handle of 0 stands for "no usable window" throughout.
 */
using Cyotek.Windows.Forms;
using Microsoft.Office.Tools.Ribbon;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;
using Tools = Microsoft.Office.Tools;
using MessageBox = System.Windows.Forms.MessageBox;

namespace ExcelAddIn1
{
    public partial class Ribbon1
    {
        private void StartSnipText(bool forceStart = false)
        {
            // Starts the same text snip mode as the ribbon click, but through HandleSnipCommand,
            // which takes no ribbon toggle.
            HandleSnipCommand(viewer => viewer.EnableSnipMode(
                SnipTextKey,
                BuildEndpoint("/ocr", _processImagesForSnips),
                SnipColors.Text,
                true,
                false,
                true), LabelTextCut);
        }

        private void StartSnipTable(bool forceStart = false)
        {
            HandleSnipCommand(viewer => viewer.EnableSnipMode(
                SnipTableKey,
                BuildEndpoint("/detect_table", _processImagesForSnips),
                SnipColors.Table,
                true,
                false,
                true), LabelTableCut);
        }

        private void StartSumSnip(bool forceStart = false)
        {
            HandleSnipCommand(viewer => viewer.EnableSnipMode(
                SnipSumKey,
                BuildEndpoint("/ocr", _processImagesForSnips),
                SnipColors.Sum,
                true,
                true,
                true), LabelSumCut);
        }

        private void StopSnipMode()
        {
            // Does nothing when no viewer is active.
            var viewer = GetActiveViewer();
            viewer?.CancelSnipOperations();
        }

        /// <summary>
        /// Turns note mode on or off to match the toggle's new checked state.
        /// </summary>
        private void addNote_Click(object sender, RibbonControlEventArgs e)
        {
            var viewer = GetActiveViewer();
            if (viewer == null)
            {
                // Unchecks the toggle the user just pressed, so the ribbon does not show note mode
                // as running without a viewer.
                addNote.Checked = false;
                UpdateSnipRunningLabels();
                MessageBox.Show(
                    "Please open an image first using 'Import' button.",
                    "Add Note",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Exclamation);
                return;
            }

            if (addNote.Checked)
            {
                // Unchecking goes through DisableSnipMode, so the note mode is ended by the same
                // call as the other snip modes.
                viewer.EnableNoteMode();
            }
            else
            {
                viewer.DisableSnipMode();
            }
            UpdateSnipRunningLabels();
        }

        /// <summary>
        /// Builds the per-window host as a UserControl with one fill-docked Panel inside it, both
        /// without margin or padding. The host is what the task pane displays, and the container
        /// holds the viewer.
        /// </summary>
        private static void CreatePaneHostForContext(out System.Windows.Forms.UserControl host, out Panel container)
        {
            host = new System.Windows.Forms.UserControl
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            container = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            host.Controls.Add(container);
        }

        /// <summary>
        /// Prefers the full path and falls back to the workbook name. Any COM exception becomes
        /// "&lt;workbook:error&gt;" rather than propagating.
        /// </summary>
        private static string GetWorkbookDebugLabel(Excel.Workbook workbook)
        {
            if (workbook == null)
            {
                return "<null>";
            }

            try
            {
                return !string.IsNullOrWhiteSpace(workbook.FullName)
                    ? workbook.FullName
                    : (workbook.Name ?? "<unnamed>");
            }
            catch
            {
                return "<workbook:error>";
            }
        }

        /// <summary>
        /// Reading Hwnd can throw on a closed window, so failures return a marker string.
        /// </summary>
        private static string GetWindowDebugLabel(Excel.Window window)
        {
            if (window == null)
            {
                return "<null>";
            }

            try
            {
                return $"hwnd={window.Hwnd}";
            }
            catch
            {
                return "<window:error>";
            }
        }

        /// <summary>
        /// Distinguishes three cases: no pane, a pane whose Window is not an Excel.Window, and a
        /// pane whose Window access throws.
        /// </summary>
        private string GetPaneWindowDebugLabel()
        {
            if (_viewerPane == null)
            {
                return "<pane:null>";
            }

            try
            {
                return _viewerPane.Window is Excel.Window window
                    ? GetWindowDebugLabel(window)
                    : "<pane:window-null>";
            }
            catch
            {
                return "<pane:window-error>";
            }
        }

        private void TraceViewerRouting(string tag, Excel.Workbook workbookContext = null)
        {
            try
            {
                Excel.Application app = Globals.ThisAddIn?.Application;
                _ = app?.ActiveWorkbook;
                _ = app?.ActiveWindow;
            }
            catch
            {
            }
        }

        private Excel.Window GetActiveExcelWindow()
        {
            try
            {
                // Returns null instead of throwing when Excel has no active window or the COM call
                // fails.
                return Globals.ThisAddIn?.Application?.ActiveWindow;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns 0 for a null window or a failed read. Callers treat 0 as "no window" and never
        /// use it as a dictionary key.
        /// </summary>
        private static int GetWindowHwndSafe(Excel.Window window)
        {
            if (window == null)
            {
                return 0;
            }

            try
            {
                return window.Hwnd;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// A null context clears all four active-viewer fields together, so they never point into
        /// different windows.
        /// </summary>
        private void SetActiveInternalContext(InternalViewerContext context)
        {
            _viewer = context?.Viewer;
            _viewerPane = context?.Pane;
            _paneHost = context?.Host;
            _paneViewerContainer = context?.Container;
        }

        /// <summary>
        /// Scans the contexts linearly by reference, because the dictionary is keyed by window
        /// handle rather than by viewer.
        /// </summary>
        private InternalViewerContext GetContextForViewer(ImageViewerControl viewer)
        {
            if (viewer == null)
            {
                return null;
            }

            foreach (InternalViewerContext context in _internalViewerContexts.Values)
            {
                if (context != null && ReferenceEquals(context.Viewer, viewer))
                {
                    return context;
                }
            }

            return null;
        }

        private InternalViewerContext GetActiveInternalContext()
        {
            // The handle 0 case is checked first, so failing window reads return null without a
            // dictionary lookup.
            int hwnd = GetWindowHwndSafe(GetActiveExcelWindow());
            return hwnd != 0 && _internalViewerContexts.TryGetValue(hwnd, out InternalViewerContext context)
                ? context
                : null;
        }

        /// <summary>
        /// Copies the context's saved snip states onto all eight ribbon toggles when switching
        /// windows. Only text, table and sum are also mirrored into the
        /// _snipTextActive/_snipTableActive/_sumSnipActive fields.
        /// </summary>
        private void SyncSnipControlsFromContext(InternalViewerContext context)
        {
            if (context == null)
            {
                return;
            }

            _snipTextActive = context.SnipTextActive;
            _snipTableActive = context.SnipTableActive;
            _sumSnipActive = context.SnipSumActive;

            snipText.Checked = context.SnipTextActive;
            snipTable.Checked = context.SnipTableActive;
            errorSnip.Checked = context.SnipErrorActive;
            tickSnip.Checked = context.SnipTickActive;
            sumSnip.Checked = context.SnipSumActive;
            omitSnip.Checked = context.SnipOmitActive;
            addNote.Checked = context.SnipNoteActive;
            redactSnip.Checked = context.SnipRedactActive;
            UpdateSnipRunningLabels();
        }

        private void EnsureContextPane(InternalViewerContext context)
        {
            if (context == null)
            {
                return;
            }

            // A pane is created at most once per context. Later calls leave the existing pane, its
            // width and its event subscription untouched.
            if (context.Pane != null)
            {
                return;
            }

            try
            {
                if (context.Window != null)
                {
                    // Binding the pane to context.Window makes it appear only in that Excel
                    // window.
                    context.Pane = Globals.ThisAddIn.CustomTaskPanes.Add(context.Host, "CysaFen", context.Window);
                }
                else
                {
                    context.Pane = Globals.ThisAddIn.CustomTaskPanes.Add(context.Host, "CysaFen");
                }
            }
            catch
            {
                // If attaching to the window fails, the pane is added without a window instead of
                // leaving the context with no pane.
                context.Pane = Globals.ThisAddIn.CustomTaskPanes.Add(context.Host, "CysaFen");
            }

            // The VisibleChanged handler is attached only here, right after creation, so it is
            // subscribed once per pane.
            context.Pane.Width = 1200;
            context.Pane.VisibleChanged += ViewerPane_VisibleChanged;
        }

        /// <summary>
        /// Returns the context for the active Excel window and makes it the active one. A missing
        /// context is created unless createIfMissing is false, in which case null is returned and
        /// nothing changes.
        /// </summary>
        private InternalViewerContext EnsureViewerPaneForActiveWindow(bool createIfMissing = true)
        {
            Excel.Window activeWindow = GetActiveExcelWindow();
            TraceViewerRouting("EnsureViewerPaneForActiveWindow:start");
            int hwnd = GetWindowHwndSafe(activeWindow);
            // Without a readable window handle, no context is created or activated. The context
            // that already owns the current pane is returned, or null if there is none.
            if (hwnd == 0)
            {
                return _viewerPane != null
                    ? _internalViewerContexts.Values.FirstOrDefault(c => ReferenceEquals(c.Pane, _viewerPane))
                    : null;
            }

            // For example, the first call from a window with handle 5000 registers a new context
            // under key 5000 and refreshes the shared snip header controls.
            if (!_internalViewerContexts.TryGetValue(hwnd, out InternalViewerContext context))
            {
                if (!createIfMissing)
                {
                    return null;
                }

                CreatePaneHostForContext(out System.Windows.Forms.UserControl host, out Panel container);
                context = new InternalViewerContext
                {
                    WindowHwnd = hwnd,
                    Window = activeWindow,
                    Host = host,
                    Container = container
                };
                _internalViewerContexts[hwnd] = context;
                UpdateSharedSnipHeaderControls();
            }
            else if (!IsContextUsable(context))
            {
                // A context whose host or container has been disposed is dropped, so the next
                // block rebuilds it under the same handle.
                _internalViewerContexts.Remove(hwnd);
                context = null;
            }

            if (context == null)
            {
                if (!createIfMissing)
                {
                    return null;
                }

                CreatePaneHostForContext(out System.Windows.Forms.UserControl host, out Panel container);
                context = new InternalViewerContext
                {
                    WindowHwnd = hwnd,
                    Window = activeWindow,
                    Host = host,
                    Container = container
                };
                _internalViewerContexts[hwnd] = context;
                UpdateSharedSnipHeaderControls();
            }
            else
            {
                // The stored window is refreshed from the live ActiveWindow each time an existing
                // context is reused.
                context.Window = activeWindow;
            }

            // The pane must exist before SetActiveInternalContext copies context.Pane into
            // _viewerPane.
            EnsureContextPane(context);
            SetActiveInternalContext(context);
            TraceViewerRouting(context.Pane != null ? "EnsureViewerPaneForActiveWindow:reuse-or-created" : "EnsureViewerPaneForActiveWindow:missing-pane");

            if (context.Viewer != null)
            {
                // The navigation theme is reapplied only when the context already holds a viewer.
                ApplyNavigationThemeToViewers(_useDarkIcons);
            }

            return context;
        }

        /// <summary>
        /// Reports whether a context can still be reused: its host and container must not be
        /// disposed, and reading Pane.Visible must not throw. A disposed viewer is cleared from the
        /// context but does not make it unusable.
        /// </summary>
        private static bool IsContextUsable(InternalViewerContext context)
        {
            if (context == null)
            {
                return false;
            }

            try
            {
                if (context.Host == null || context.Host.IsDisposed)
                {
                    return false;
                }

                if (context.Container == null || context.Container.IsDisposed)
                {
                    return false;
                }

                if (context.Viewer != null && context.Viewer.IsDisposed)
                {
                    context.Viewer = null;
                }

                if (context.Pane != null)
                {
                    // The value is discarded. The read only checks whether the pane object still
                    // answers, and an exception sends the method to the false branches.
                    _ = context.Pane.Visible;
                }
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Does nothing without a live external form, or when its host and container still exist.
        /// Otherwise it rebuilds the host panel, the container and the snip toolbar from scratch.
        /// </summary>
        private void EnsureExternalViewerHost()
        {
            if (_externalViewerForm == null || _externalViewerForm.IsDisposed)
            {
                return;
            }

            if (_externalViewerHost != null && !_externalViewerHost.IsDisposed &&
                _externalViewerContainer != null && !_externalViewerContainer.IsDisposed)
            {
                return;
            }

            _externalViewerHost = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            _externalViewerContainer = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            // The toolbar is recreated with the host, so tooltips applied earlier need
            // RefreshExternalSnipToolTips again.
            _externalSnipToolbar = CreateExternalSnipToolbar();

            _externalViewerHost.Controls.Add(_externalViewerContainer);
            _externalViewerHost.Controls.Add(_externalSnipToolbar);
            _externalViewerForm.Controls.Add(_externalViewerHost);
            // Brings the toolbar to the front within the host, and the host to the front within
            // the form.
            _externalSnipToolbar.BringToFront();
            _externalViewerHost.BringToFront();
            UpdateSharedSnipHeaderControls();
        }
    }
}
