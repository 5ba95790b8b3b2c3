/*
 * Handles the ribbon's commands for the document image viewer: exporting documents or pages with
 * snip filters, moving the viewer between a task pane and a floating window, opening settings and
 * packaging the workbook's documents, running the find-sums search, and enabling controls from the
 * license state. Most handlers first resolve the active viewer and stop with a message when none
 * is open. The move to the external window and the move back share fields such as
 * _externalViewerForm, _externalViewer and _isExternalViewerActive. Both moves first turn off
 * every snip mode, so no snip tool stays armed on a viewer that is being reparented. Suppression
 * flags are raised around programmatic pane hiding and form disposal so that the visibility and
 * closing handlers return early. License changes flow through ApplyLicenseState, which enables
 * each group of controls from the features the license service reports.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Office.Tools.Ribbon;
using CysaFen.Core;

namespace ExcelAddIn1
{
    public partial class Ribbon1 : RibbonBase
    {
        /// <summary>
        /// Buttons of the external window's snip toolbar, keyed with ordinal (case-sensitive)
        /// comparison. The dictionary is cleared when the viewer returns to the pane, so it holds
        /// no buttons of a disposed window.
        /// </summary>
        readonly Dictionary<string, Button> _externalSnipButtons = new Dictionary<string, Button>(StringComparer.Ordinal);
        /// <summary>
        /// Shared license service instance; ApplyLicenseState, the LicenseChanged handler and the
        /// license button all query this one object.
        /// </summary>
        readonly LicenseService _licenseService = LicenseService.Instance;
        /// <summary>
        /// Starts at -1 until a theme value is stored. The theme colour choices below match only 3,
        /// 0 or 5, so -1 falls through to the dark-icons test.
        /// </summary>
        int _uiThemeValue = -1;
        private readonly Dictionary<int, InternalViewerContext> _internalViewerContexts = new Dictionary<int, InternalViewerContext>();
        private bool _processImagesForSnips = true;

        public Ribbon1()
            : base(Globals.Factory.GetRibbonFactory())
        {
            InitializeComponent();
        }

        /// <summary>
        /// Follows the designer pattern: components are disposed only when disposing is true, and
        /// the base class is disposed in every case.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The four simple export handlers differ only in the viewer method they call (whole
        /// document or current page) and the snip filter they pass.
        /// </summary>
        private void exportCurrentDoc_Click(object sender, RibbonControlEventArgs e)
        {
            var viewer = GetActiveViewer();
            if (viewer == null)
            {
                MessageBox.Show("Please open an image first.", "Export", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            viewer.ExportCurrentDocument(ExportSnipFilter.None);
        }

        private void exportCurrentPage_Click(object sender, RibbonControlEventArgs e)
        {
            var viewer = GetActiveViewer();
            if (viewer == null)
            {
                MessageBox.Show("Please open an image first.", "Export", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            viewer.ExportCurrentPage(ExportSnipFilter.None);
        }

        private void exportDocAllSnips_Click(object sender, RibbonControlEventArgs e)
        {
            var viewer = GetActiveViewer();
            if (viewer == null)
            {
                MessageBox.Show("Please open an image first.", "Export", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            viewer.ExportCurrentDocument(ExportSnipFilter.All);
        }

        private void exportDocRedactions_Click(object sender, RibbonControlEventArgs e)
        {
            var viewer = GetActiveViewer();
            if (viewer == null)
            {
                MessageBox.Show("Please open an image first.", "Export", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            viewer.ExportCurrentDocument(ExportSnipFilter.RedactionsOnly);
        }

        /// <summary>
        /// Unlike the other export handlers, this one also requires at least one loaded document,
        /// because the wizard needs a list to pick from.
        /// </summary>
        private void exportSplit_Click(object sender, RibbonControlEventArgs e)
        {
            var viewer = GetActiveViewer();
            if (viewer == null)
            {
                MessageBox.Show("Please open an image first.", "Export", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (viewer.DocumentManager == null || viewer.DocumentManager.Count == 0)
            {
                MessageBox.Show("No documents loaded to export.", "Export", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Copies the manager's documents into a list in index order, so a document's list
            // position matches the index the wizard later hands back.
            var documents = new List<DocumentEntry>();
            for (int i = 0; i < viewer.DocumentManager.Count; i++)
            {
                documents.Add(viewer.DocumentManager.GetDocument(i));
            }

            using (var wizard = new ExportWizardForm(documents, viewer.CurrentDocumentIndex, viewer.CurrentPage))
            {
                // Theme value 3 picks #bdbdbd and 0 or 5 picks #ffffff. Any other value picks
                // #212121 when dark icons are on, and otherwise null, which leaves the wizard's
                // own colours.
                var theme = _uiThemeValue == 3
                    ? ColorTranslator.FromHtml("#bdbdbd")
                    : ((_uiThemeValue == 0 || _uiThemeValue == 5) ? ColorTranslator.FromHtml("#ffffff") : (_useDarkIcons ? ColorTranslator.FromHtml("#212121") : (Color?)null));
                wizard.ApplyTheme(_useDarkIcons, theme);
                if (wizard.ShowDialog() == DialogResult.OK)
                {
                    // Clamps the wizard's choice into the valid range. With 3 documents, a
                    // selection of 5 becomes Min(5, 2) = 2, and -1 becomes Max(0, -1) = 0.
                    int idx = Math.Max(0, Math.Min(wizard.SelectedDocumentIndex, viewer.DocumentManager.Count - 1));
                    // All pages passes null for both bounds, a range passes its start and end, and
                    // any other choice exports the single selected page by passing it as both
                    // bounds.
                    if (wizard.ExportAllPages)
                    {
                        viewer.ExportDocumentWithOptions(idx, null, null, wizard.SnipFilter);
                    }
                    else if (wizard.ExportRange)
                    {
                        viewer.ExportDocumentWithOptions(idx, wizard.RangeStart, wizard.RangeEnd, wizard.SnipFilter);
                    }
                    else
                    {
                        viewer.ExportDocumentWithOptions(idx, wizard.SelectedPage, wizard.SelectedPage, wizard.SnipFilter);
                    }
                }
            }
        }

        /// <summary>
        /// The ribbon has already flipped Checked when this runs, so Checked is the requested new
        /// state. The running labels are refreshed after either move.
        /// </summary>
        private void extViewer_Click(object sender, RibbonControlEventArgs e)
        {
            if (extViewer.Checked)
            {
                MoveViewerToExternalWindow();
            }
            else
            {
                MoveViewerBackToPane();
            }
            UpdateSnipRunningLabels();
        }

        private void settingsButton_Click(object sender, RibbonControlEventArgs e)
        {
            using (var form = new SettingsForm())
            {
                // The package request is routed with the settings form as owner, so any dialogs
                // the packing opens sit over the settings form.
                form.PackageDocumentsRequested += (s, a) => PackageActiveWorkbookDocuments(form);
                var theme = _uiThemeValue == 3
                    ? ColorTranslator.FromHtml("#bdbdbd")
                    : ((_uiThemeValue == 0 || _uiThemeValue == 5) ? ColorTranslator.FromHtml("#ffffff") : (_useDarkIcons ? ColorTranslator.FromHtml("#212121") : (Color?)null));
                form.ApplyTheme(_useDarkIcons, theme);
                // On OK, labels are re-localized first, then preferences go to both the pane
                // viewer and the external viewer, and then the theme and snip labels are
                // refreshed.
                if (form.ShowDialog() == DialogResult.OK)
                {
                    ApplyLocalizedRibbonLabels();
                    ApplyUserPreferencesToViewer(_viewer);
                    ApplyUserPreferencesToViewer(_externalViewer);
                    RefreshThemeIfChanged();
                    UpdateSnipRunningLabels();
                }
            }
        }

        /// <summary>
        /// Packages the active workbook with its documents. If the workbook is already in pack
        /// mode, it only opens the pack folder and returns.
        /// </summary>
        private void PackageActiveWorkbookDocuments(IWin32Window owner)
        {
            var workbook = Globals.ThisAddIn?.Application?.ActiveWorkbook;
            if (workbook == null)
            {
                MessageBox.Show("Open a workbook first.", "Document storage", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var packService = new DocumentPackService();
            if (packService.IsPackMode(workbook))
            {
                if (!packService.TryOpenPackFolder(workbook, out var openError))
                {
                    MessageBox.Show(openError ?? "Could not open the document folder.", "Document storage", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }

                return;
            }

            var viewer = GetOrCreateImageViewer(createIfMissing: true);
            if (viewer == null)
            {
                return;
            }

            // Ties the viewer's state to this workbook before packing, so the pack service works
            // from the documents for this workbook.
            Globals.ThisAddIn?.EnsureViewerStateForWorkbook(workbook, viewer);

            // A "Canceled." error, compared case-insensitively, is taken as the user backing out
            // and shows no message. Other failures fall back to a generic text when the error is
            // null.
            if (!packService.TryCreatePack(workbook, viewer, owner, out var packError)
                && !string.Equals(packError, "Canceled.", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(packError ?? "Could not package the workbook and documents.", "Document storage", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Hosts the viewer in a standalone form. A failed viewer creation unchecks the toggle. An
        /// already open external form is just brought to the front, so a second window is never
        /// created.
        /// </summary>
        private void MoveViewerToExternalWindow()
        {
            var viewer = GetOrCreateImageViewer(createIfMissing: true);
            if (viewer == null)
            {
                extViewer.Checked = false;
                UpdateSnipRunningLabels();
                return;
            }

            if (_externalViewerForm != null && !_externalViewerForm.IsDisposed)
            {
                _externalViewerForm.BringToFront();
                return;
            }

            DisableAllSnipModes();

            _externalViewerForm = new Form
            {
                Text = "CysaFen",
                Width = 1200,
                Height = 800,
                StartPosition = FormStartPosition.CenterScreen
            };
            _externalViewerForm.FormClosing += (s, args) =>
            {
                if (_suppressExternalClosePrompt)
                {
                    return;
                }
            };
            // When the user closes the external window, the toggle is unchecked and the viewer is
            // returned to the task pane.
            _externalViewerForm.FormClosed += (s, args) =>
            {
                extViewer.Checked = false;
                MoveViewerBackToPane();
            };
            _externalViewer = viewer;
            ApplyNavigationThemeToViewers(_useDarkIcons);
            EnsureExternalViewerHost();
            // Reparents the viewer only when it is not already in the container. It is removed
            // from its old parent, and the container is emptied so it holds just this viewer
            // filled to its size.
            if (!ReferenceEquals(_externalViewer.Parent, _externalViewerContainer))
            {
                _externalViewer.Parent?.Controls.Remove(_externalViewer);
                _externalViewerContainer.Controls.Clear();
                _externalViewer.Dock = DockStyle.Fill;
                _externalViewerContainer.Controls.Add(_externalViewer);
            }

            _externalViewerForm.Show();
            UpdateExternalSnipToolbarIcons();
            UpdateExternalSnipToolbarState();

            // The active flag is set only after the window is shown and its toolbar icons and
            // state are updated.
            _isExternalViewerActive = true;
            if (_viewerPane != null)
            {
                // Hiding the pane raises its VisibleChanged event. The flag makes
                // ViewerPane_VisibleChanged return early, and the finally block resets it even if
                // hiding throws.
                _suppressPaneClosePrompt = true;
                try { _viewerPane.Visible = false; }
                finally { _suppressPaneClosePrompt = false; }
            }
        }

        /// <summary>
        /// Returns the external viewer to a task pane and tears down the external window. It also
        /// runs when no external form exists, then only resetting fields and showing the pane.
        /// </summary>
        private void MoveViewerBackToPane()
        {
            DisableAllSnipModes();

            if (_externalViewerForm != null)
            {
                var viewer = _externalViewer;
                if (viewer != null && !viewer.IsDisposed)
                {
                    // Looks up a pane context in this order: the viewer's own context, then the
                    // active internal context, and last a newly created pane for the active Excel
                    // window.
                    var ctx = GetContextForViewer(viewer) ?? GetActiveInternalContext() ?? EnsureViewerPaneForActiveWindow(createIfMissing: true);
                    if (ctx != null)
                    {
                        ctx.Viewer = viewer;
                        SetActiveInternalContext(ctx);
                        if (!ReferenceEquals(viewer.Parent, ctx.Container))
                        {
                            viewer.Parent?.Controls.Remove(viewer);
                            ctx.Container.Controls.Clear();
                            viewer.Dock = DockStyle.Fill;
                            ctx.Container.Controls.Add(viewer);
                        }
                    }
                }

                // Disposing a form also disposes its child controls, so the children are cleared
                // first. The suppression flag is held for the duration and reset, with the field
                // nulled, in finally.
                try
                {
                    _suppressExternalClosePrompt = true;
                    _externalViewerForm.Controls.Clear();
                    _externalViewerForm.Dispose();
                }
                finally
                {
                    _suppressExternalClosePrompt = false;
                    _externalViewerForm = null;
                }
            }

            // Resets every external-window field so that the next move to the external window
            // builds a fresh host, toolbar and button map.
            _externalViewerHost = null;
            _externalViewerContainer = null;
            _externalSnipToolbar = null;
            _externalSnipButtons.Clear();
            _externalProcessImagesLabel = null;
            _externalProcessImagesToggle = null;
            _externalCancelSnipButton = null;
            _externalViewer = null;
            _isExternalViewerActive = false;

            // When no pane exists yet, creating the viewer also creates the pane, so the check
            // below can show it.
            if (_viewerPane == null)
            {
                GetOrCreateImageViewer(createIfMissing: true);
            }

            if (_viewerPane != null)
            {
                _viewerPane.Visible = true;
            }

            extViewer.Checked = false;
            UpdateSnipRunningLabels();
        }

        /// <summary>
        /// Clears the ribbon's snip button states, then turns off snip mode on whichever viewers
        /// exist; a null viewer is skipped.
        /// </summary>
        private void DisableAllSnipModes()
        {
            ClearSnipButtonStates();
            _viewer?.DisableSnipMode();
            _externalViewer?.DisableSnipMode();
        }

        private void ViewerPane_VisibleChanged(object sender, EventArgs e)
        {
            // Uses the sending task pane when the sender is one, and otherwise falls back to the
            // stored pane.
            var pane = sender as Microsoft.Office.Tools.CustomTaskPane ?? _viewerPane;
            if (pane == null || _suppressPaneClosePrompt)
            {
                return;
            }

            // Captures the UI synchronization context the first time this handler runs on it, and
            // keeps any context captured earlier.
            _uiContext = _uiContext ?? SynchronizationContext.Current;

            if (pane.Visible)
            {
                UpdateCheckService.NotifyApplicationInUse("viewer-pane-visible");
                return;
            }

            IsBackstageOrNoActiveWindow();
        }

        /// <summary>
        /// Returns true when Excel has no active window, no active workbook, or the File tab is
        /// pressed. A missing application object or any exception during the COM calls gives false.
        /// </summary>
        private bool IsBackstageOrNoActiveWindow()
        {
            try
            {
                var app = Globals.ThisAddIn?.Application;
                if (app == null)
                {
                    return false;
                }

                return app.ActiveWindow == null
                    || app.ActiveWorkbook == null
                    || (bool?)app.CommandBars?.GetPressedMso("FileTab") == true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Each viewer is cleared in its own try block, so a failure on the pane viewer does not
        /// skip the external viewer. Each clear is followed by a refresh so the viewer redraws
        /// without the removed documents.
        /// </summary>
        private void ClearAllViewerDocuments()
        {
            try
            {
                _viewer?.DocumentManager?.ClearDocuments();
                _viewer?.RefreshAfterDocumentMutation();
            }
            catch
            {
            }

            try
            {
                _externalViewer?.DocumentManager?.ClearDocuments();
                _externalViewer?.RefreshAfterDocumentMutation();
            }
            catch
            {
            }
        }

        private void DocSyncForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Only the form currently stored clears the field. A replaced form that closes later
            // leaves the current one and the preference untouched.
            if (ReferenceEquals(_docSyncForm, sender))
            {
                _docSyncForm = null;
                if (!_suppressDocSyncFloatingClosePreferenceUpdate)
                {
                    SetDocSyncOpenDockedDefault(false);
                }
            }
        }

        /// <summary>
        /// Shows the floating doc sync form for a manager and viewer. A null manager does nothing,
        /// and an existing form is reused only while it is alive and matches the same manager and
        /// viewer.
        /// </summary>
        private void ShowFloatingDocSyncForm(DocumentManager manager, ImageViewerControl viewer, DocSyncForm.DocSyncUiState state = null)
        {
            if (manager == null)
            {
                return;
            }

            var needsRecreate = _docSyncForm == null || _docSyncForm.IsDisposed || !_docSyncForm.MatchesContext(manager, viewer);
            if (needsRecreate)
            {
                if (_docSyncForm != null && !_docSyncForm.IsDisposed)
                {
                    // Handlers are detached before the old form closes, so its FormClosed event
                    // does not reach DocSyncForm_FormClosed, clear the field or change the docked
                    // preference.
                    _docSyncForm.DockModeToggleRequested -= DocSyncForm_DockModeToggleRequested;
                    _docSyncForm.FormClosed -= DocSyncForm_FormClosed;
                    _docSyncForm.Close();
                    _docSyncForm.Dispose();
                }

                _docSyncForm = new DocSyncForm(manager, viewer, true, false);
                _docSyncForm.DockModeToggleRequested += DocSyncForm_DockModeToggleRequested;
                _docSyncForm.FormClosed += DocSyncForm_FormClosed;
                _docSyncForm.ApplyTheme(_useDarkIcons, GetNavigationThemeColor(_useDarkIcons));
            }

            // UI state is applied to both reused and new forms, so a caller can restore the
            // panel's state on an existing window.
            if (state != null)
            {
                _docSyncForm.ApplyUiState(state);
            }

            if (!_docSyncForm.Visible)
            {
                // The form is owned by the active Excel window when its handle can be read,
                // keeping it with that window. A handle of 0 means none was found, and the form is
                // shown unowned.
                var hwnd = GetWindowHwndSafe(GetActiveExcelWindow());
                if (hwnd != 0)
                {
                    _docSyncForm.Show(new NativeWindowOwner(new IntPtr(hwnd)));
                }
                else
                {
                    _docSyncForm.Show();
                }
            }
            else
            {
                // An already visible form is restored from minimized, then raised and focused
                // instead of being shown again.
                if (_docSyncForm.WindowState == FormWindowState.Minimized)
                {
                    _docSyncForm.WindowState = FormWindowState.Normal;
                }

                _docSyncForm.BringToFront();
                _docSyncForm.Activate();
            }
        }

        /// <summary>
        /// Async void handler that runs find sums on the active viewer. When nothing is loaded, it
        /// asks for one file, loads it and initializes it. It then prepares OCR data, asks for the
        /// scope and runs the search.
        /// </summary>
        private async void findSums_Click(object sender, RibbonControlEventArgs e)
        {
            var viewer = GetActiveViewer();
            if (viewer == null)
            {
                RibbonAction.ShowWarning("Please open an image first.", "Find sums");
                return;
            }
            ClearSnipButtonStates();
            DocumentEntry doc = null;

            // Initialize templates if not already
            if (_templateManager == null)
                _templateManager = new TemplateManager();

            // Load document if not already open
            if (viewer.DocumentManager.Count == 0)
            {
                // The file dialog appears only when the viewer has no documents. The chosen file
                // is loaded, initialized, and then taken as the last document in the manager.
                using (var dlg = new OpenFileDialog())
                {
                    dlg.Filter = TemplateManager.GetSupportedOpenFileFilter() + "|All Files|*.*";
                    dlg.Title = "Select Image or PDF to Find Sums";
                    dlg.CheckFileExists = true;
                    if (dlg.ShowDialog() != DialogResult.OK)
                        return;

                    findSums.Label = LabelFindSums + " " + T("(initializing...)", "(initialisiert...)", "(initialiseren...)");
                    viewer.LoadDocuments(new List<string> { dlg.FileName });
                    await viewer.DocumentManager.InitializeDocumentsAsync(new List<string> { dlg.FileName });
                    doc = viewer.DocumentManager.GetDocument(viewer.DocumentManager.Count - 1);
                }
            }
            else
            {
                doc = viewer.DocumentManager.GetDocument(viewer.CurrentDocumentIndex);
            }

            if (doc == null)
            {
                RibbonAction.ShowInfo("No document available. Open an image or document first.", "Sums");
                return;
            }

            // The finally block resets the label from any progress text to the plain label with
            // count 0, whether the run ends with results, a message, a cancelled dialog or an
            // exception.
            try
            {
                await PrepareDocumentForFindSumsAsync(viewer, doc);
                var documents = CollectLoadedDocuments(viewer.DocumentManager);
                if (documents.Count == 0)
                {
                    RibbonAction.ShowInfo("No document available. Open an image or document first.", "Sums");
                    return;
                }

                FindSumsOptions options;
                // The second argument is true only when more than one loaded document is
                // collected, so the scope dialog can offer an all-documents option.
                using (var dialog = new FindSumsScopeForm(viewer.DocumentManager, documents.Count > 1, "This document only (OCR available)"))
                {
                    dialog.ShowPageScopeOption = true;
                    dialog.SetInitialState(false, doc.StableKey, doc.DisplayPath, doc.PageCount);
                    var theme = _uiThemeValue == 3
                        ? ColorTranslator.FromHtml("#bdbdbd")
                        : ((_uiThemeValue == 0 || _uiThemeValue == 5) ? ColorTranslator.FromHtml("#ffffff") : (_useDarkIcons ? ColorTranslator.FromHtml("#212121") : (Color?)null));
                    dialog.ApplyTheme(_useDarkIcons, theme);
                    // Shows the dialog fully transparent so that it exists on screen while it is
                    // positioned. Centering is kept when positioning fails, and the dialog is made
                    // opaque and hidden before the modal show.
                    dialog.Opacity = 0;
                    dialog.StartPosition = FormStartPosition.CenterScreen;
                    dialog.Show();
                    var didPositionDialog = WindowPlacement.TryPositionFormSafely(dialog);
                    if (!didPositionDialog)
                    {
                        dialog.StartPosition = FormStartPosition.CenterScreen;
                    }
                    dialog.Opacity = 1;
                    dialog.Hide();
                    // Mono's ShowDialog disables every form already shown, this hidden one too, so
                    // it is enabled again as it comes up.
                    dialog.VisibleChanged += (s, args) => dialog.Enabled = true;
                    if (dialog.ShowDialog() != DialogResult.OK)
                    {
                        return;
                    }

                    options = dialog.BuildOptions();
                }

                findSums.Label = LabelFindSums + " " + T("(running...)", "(läuft...)", "(loopt...)");
                var result = await viewer.DocumentManager.FindSums(documents, options);
                // Results are highlighted in the viewer before choosing between the results form
                // and the no-results message. A null result counts as no results.
                HighlightFindSumsResults(viewer, result);

                if (result?.HasResults == true)
                {
                    ShowFloatingFindSumsResultsForm(viewer, result, options);
                }
                else
                {
                    RibbonAction.ShowInfo(BuildFindSumsNoResultsMessage(options), "Sums");
                }
            }
            finally
            {
                findSums.Label = BuildSnipLabel(LabelFindSums, 0);
            }
        }

        /// <summary>
        /// Returns the manager's non-null documents in index order. A null manager gives an empty
        /// list, and skipped nulls can make the list shorter than the manager's Count.
        /// </summary>
        private static List<DocumentEntry> CollectLoadedDocuments(DocumentManager documentManager)
        {
            var documents = new List<DocumentEntry>();
            if (documentManager == null)
            {
                return documents;
            }

            for (var i = 0; i < documentManager.Count; i++)
            {
                var document = documentManager.GetDocument(i);
                if (document != null)
                {
                    documents.Add(document);
                }
            }

            return documents;
        }

        /// <summary>
        /// Makes sure a document has the OCR data find sums reads. It does nothing for a null
        /// viewer, manager or document.
        /// </summary>
        private async Task PrepareDocumentForFindSumsAsync(ImageViewerControl viewer, DocumentEntry doc)
        {
            if (viewer?.DocumentManager == null || doc == null)
            {
                return;
            }

            // OCR is needed when no page has OCR data, or when a PDF has fewer OCR pages than
            // pages. A 10-page PDF with 7 OCR entries needs it, while an image with any entry does
            // not.
            var needsOcr = doc.PageOcrData.Count == 0
                || (doc.IsPdf && doc.PageCount > 0 && doc.PageOcrData.Count < doc.PageCount);
            // Re-initialization needs the original file path, so a document without one goes on
            // with the OCR data it has.
            if (needsOcr && !string.IsNullOrWhiteSpace(doc.OriginalPath))
            {
                findSums.Label = LabelFindSums + " " + T("(initializing...)", "(initialisiert...)", "(initialiseren...)");
                await viewer.DocumentManager.InitializeDocumentsAsync(new List<string> { doc.OriginalPath });
                findSums.Label = BuildSnipLabel(LabelFindSums, 1);
            }

            // Every PDF is synced, and image OCR is included only when the document's images were
            // already initialized.
            if (doc.IsPdf)
            {
                bool wantImages = doc.ImagesInitialized;
                findSums.Label = wantImages
                    ? LabelFindSums + " " + T("(syncing OCR + images...)", "(synchronisiert OCR + Bilder...)", "(OCR + afbeeldingen synchroniseren...)")
                    : LabelFindSums + " " + T("(syncing OCR...)", "(synchronisiert OCR...)", "(OCR synchroniseren...)");
                await viewer.DocumentManager.PrepareFindSumsDataAsync(doc, includeImageOcr: wantImages);
                findSums.Label = BuildSnipLabel(LabelFindSums, 1);
            }
        }

        /// <summary>
        /// Picks the no-results text by precedence: all documents first, then a page filter, then a
        /// bare target value. A page filter counts only when all documents is off and the filter
        /// has entries.
        /// </summary>
        private static string BuildFindSumsNoResultsMessage(FindSumsOptions options)
        {
            var allDocuments = options?.AllDocuments == true;
            var pagesOnly = allDocuments == false && (options?.PageFilter?.Count ?? 0) > 0;
            var hasTargetValue = options?.TargetValue.HasValue == true;

            if (allDocuments && hasTargetValue)
            {
                // G15 prints up to 15 significant digits, so a target of 1234.5 appears as 1234.5
                // and 0.1 as 0.1.
                return $"No sums matching {options.TargetValue.Value:G15} were detected across the loaded documents.";
            }

            if (allDocuments)
            {
                return "No sums were detected across the loaded documents.";
            }

            if (pagesOnly && hasTargetValue)
            {
                return $"No sums matching {options.TargetValue.Value:G15} were detected on the selected page(s).";
            }

            if (pagesOnly)
            {
                return "No sums were detected on the selected page(s).";
            }

            if (hasTargetValue)
            {
                return $"No sums matching {options.TargetValue.Value:G15} were detected.";
            }

            // A null options object reaches this fallback, because every test above evaluates to
            // false.
            return "No sums detected.";
        }

        /// <summary>
        /// Builds the array on the first call and caches it in _licensedControls, so later calls
        /// return the same array.
        /// </summary>
        private RibbonControl[] GetLicensedControls()
        {
            return _licensedControls ?? (_licensedControls = new RibbonControl[]
            {
                learnButton
            });
        }

        /// <summary>
        /// Stores the license flag and updates the license button's label and tooltips. It then
        /// enables each control group from feature checks, and each check requires a license as
        /// well as the feature.
        /// </summary>
        private void ApplyLicenseState(bool licensed)
        {
            _isLicensed = licensed;
            try
            {
                licenseButton.Label = _isLicensed ? LabelLicenseManage : LabelLicenseActivate;
            }
            catch
            {
                // Ignore ribbon updates if control is unavailable
            }
            try { ApplyRibbonToolTips(); } catch { }

            var snipFeature = licensed && _licenseService.HasFeature("snips");
            var toolsFeature = licensed && _licenseService.HasFeature("tools");
            var aiFeature = licensed && _licenseService.HasFeature("ai");
            var personalAiFeature = licensed && _licenseService.HasFeature("personalAI");

            import.Enabled = licensed && (snipFeature || toolsFeature);
            // Controls in these groups are null-checked one by one, so a missing control does not
            // stop the others from being updated.
            foreach (var control in new RibbonControl[] { snipText, snipTable, errorSnip, tickSnip, sumSnip, omitSnip, addNote, removeSplit, redactSnip, undoCysaFen, redoCysaFen })
            {
                if (control != null)
                {
                    control.Enabled = snipFeature;
                }
            }

            foreach (var control in new RibbonControl[] { docSync, findSums, multiDocExtract, exportSplit, extViewer, evidenceReviewButton })
            {
                if (control != null)
                {
                    control.Enabled = toolsFeature;
                }
            }
            if (aiExtractButton != null)
            {
                aiExtractButton.Enabled = aiFeature;
            }

            if (workProgramButton != null)
            {
                workProgramButton.Enabled = aiFeature;
            }

            if (excelAgentButton != null)
            {
                // The agent button is enabled by either the ai feature or the personalAI feature.
                excelAgentButton.Enabled = aiFeature || personalAiFeature;
            }

            // Controls in the cached licensed set follow the license flag alone, with no feature
            // check. This loop runs last, after the feature groups.
            foreach (var control in GetLicensedControls())
            {
                if (control != null)
                {
                    control.Enabled = licensed;
                }
            }
        }

        /// <summary>
        /// Re-reads the service's current state rather than taking a value from the event
        /// arguments.
        /// </summary>
        private void LicenseService_LicenseChanged(object sender, EventArgs e)
        {
            ApplyLicenseState(_licenseService.IsLicensed);
        }

        /// <summary>
        /// With a license already active, the user must confirm before entering a new key. That
        /// manage mode turns off the saved-key retry, so the prompt asks for a different key.
        /// </summary>
        private void licenseButton_Click(object sender, RibbonControlEventArgs e)
        {
            var isManageMode = false;
            if (_licenseService.IsLicensed)
            {
                var confirm = MessageBox.Show(
                    "A license is already active. Do you want to enter a different license key?",
                    "License",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question
                );
                if (confirm != DialogResult.Yes)
                {
                    return;
                }

                isManageMode = true;
            }

            // The success text adds the localized connection hint only when the activated license
            // has the mcp feature. A failed or cancelled activation shows nothing here.
            if (_licenseService.PromptAndActivate(null, retrySavedKeyFirst: !isManageMode))
            {
                MessageBox.Show(
                    _licenseService.HasFeature("mcp")
                        ? T("License activated successfully.\n\nTo use CysaFen in ChatGPT, open CysaFen Settings and click Connect to ChatGPT.", "Lizenz erfolgreich aktiviert.\n\nFür CysaFen in ChatGPT öffnen Sie die CysaFen-Einstellungen und klicken Sie auf Mit ChatGPT verbinden.", "Licentie geactiveerd.\n\nOpen de CysaFen-instellingen en klik op Verbinden met ChatGPT.")
                        : "License activated successfully.",
                    "License",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information
                );
            }
        }
    }
}
