/*
 * Lets the user draw, move, resize and remove rectangular snips on rendered document pages, and
 * writes what each snip captures into Excel cells. A mode chosen through EnableSnipMode,
 * EnableNoteMode, EnableRedactMode or EnableOmitMode decides what happens next.
 * HandleSelectionAsync sends a finished rectangle to redaction, note creation, a tick or error
 * marker, a table column dialog, text taken from the document's own text layer, or the host's OCR
 * service, and records a HighlightEntry on the document. The mouse handlers drag or resize
 * existing highlights, and on mouse-up they re-extract the linked cell from the new rectangle,
 * putting the old rectangle back when that fails. Viewer, Excel service and OCR access goes
 * through the injected host, while the active cell is read from the add-in's application object.
 * The mode, drag and resize fields are state shared by the public handlers, and each gesture sets
 * them on mouse-down and clears them on mouse-up or Escape.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Cyotek.Windows.Forms;
using Docnet.Core.Models;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelAddIn1
{
    /// <summary>
    /// The fields work as a small state machine. A non-blank snip key means a tool is armed. The
    /// resize group and the drag group each keep the rectangle captured at mouse-down, so that
    /// Escape, an inline note edit or a failed reprocess can put the highlight back exactly where
    /// it started.
    /// </summary>
    internal sealed class ImageViewerInteractionController
    {
        /// <summary>
        /// Passed as the timeout to each of up to three successive waits in
        /// TryEnsureLayoutTextReadyForSnipAsync: embedded text, document initialization, then a
        /// race between a page-window load and a delay of this length.
        /// </summary>
        private static readonly TimeSpan EmbeddedSnipInitializationWait = TimeSpan.FromMilliseconds(750);
        /// <summary>
        /// Empty but non-null, so it passes the null guard in
        /// TryBuildManualTableResultWithSnipFallbackAsync. The table builder counts columns as
        /// separators plus one, so no separators gives a single Col1 column whose rows are read
        /// back as lines of text.
        /// </summary>
        private static readonly float[] LayoutTextSingleColumnBoundaries = Array.Empty<float>();
        /// <summary>
        /// Status snip keys double as the endpoint stored on the highlight, which is how
        /// TryResolveStatusSnipMarker later recognises a moved status snip and rewrites its marker
        /// instead of running OCR.
        /// </summary>
        private const string SnipErrorKey = "snip_error";
        private const string SnipTickKey = "snip_tick";

        private readonly IImageViewerInteractionHost _host;
        /// <summary>
        /// Color for the current mode. RefreshSelectionVisual caches the host's color here when no
        /// override was given, so later refreshes reuse that cached value until DisableSnipMode
        /// clears it.
        /// </summary>
        private Color? _overrideSnipColor;
        private bool _applyOverrideColorToCell;
        /// <summary>
        /// Non-blank while any snip, note, omit or redact mode is armed. Many handlers test only
        /// this key to decide that a tool is armed: they then skip drag, resize and double-click
        /// correction.
        /// </summary>
        private string? _currentSnipKey;
        /// <summary>
        /// When false, HandleSelectionAsync turns the mode off after one selection, provided the
        /// mode has not been switched while that selection was processed.
        /// </summary>
        private bool _keepSnipModeActive;
        private bool _isSumSnipMode;
        private bool _noteModeEnabled;
        private bool _omitModeEnabled;
        private bool _isResizingHighlight;
        /// <summary>
        /// Nesting counter raised by CompleteToolHostSnipAsync. While it is above zero every
        /// overwrite confirmation is skipped. It is a counter rather than a flag, so overlapping
        /// tool calls each undo only their own increment.
        /// </summary>
        private int _suppressOverwritePromptDepth;
        private bool ShouldPromptForOverwrite => _suppressOverwritePromptDepth <= 0;
        /// <summary>
        /// Resize state: the target, its rectangle at mouse-down, the rectangle being built, and
        /// the grabbed handle. All of it is reset together on mouse-up, on Escape and before an
        /// inline edit.
        /// </summary>
        private HighlightEntry? _resizeTarget;
        private Rectangle _resizeOriginalRect;
        private Rectangle _resizeWorkingRect;
        private ResizeHandle _activeResizeHandle = ResizeHandle.None;
        /// <summary>
        /// AutoPan value saved when a drag or resize starts and restored afterwards. It defaults to
        /// true, so a restore that runs without a prior save turns auto-pan back on.
        /// </summary>
        private bool _autoPanBeforeResize = true;
        private bool _isDraggingHighlight;
        private HighlightEntry? _dragTarget;
        private Rectangle _dragOriginalRect;
        private Rectangle _dragWorkingRect;
        /// <summary>
        /// Image-space point at mouse-down. Every move offsets _dragOriginalRect by the distance
        /// from this point rather than adding up per-move deltas, so repeated moves cannot drift.
        /// </summary>
        private Point _dragStartImagePoint;
        /// <summary>
        /// Time and position of the last left click, used by IsSecondClick to detect a double click
        /// from single click events. A tick of 0 means no click has been recorded yet.
        /// </summary>
        private int _lastLeftClickTick;
        private Point _lastLeftClickPoint = Point.Empty;
        /// <summary>
        /// Direction of the cell move after a snip writes. It defaults to Down, so consecutive
        /// snips fill a column; None turns the move off.
        /// </summary>
        private SnipAutoMoveDirection _snipAutoMoveDirection = SnipAutoMoveDirection.Down;
        /// <summary>
        /// The context menu is created lazily and reused. The document and target are captured when
        /// it opens, and the item handlers read them later at click time.
        /// </summary>
        private ContextMenuStrip? _snipContextMenu;
        private HighlightEntry? _snipContextTarget;
        private DocumentEntry? _snipContextDocument;

        public ImageViewerInteractionController(IImageViewerInteractionHost host)
        {
            // A null host fails at construction rather than at the first event, because every
            // handler dereferences it.
            _host = host ?? throw new ArgumentNullException(nameof(host));
        }

        public string? CurrentSnipKey => _currentSnipKey;
        public bool IsResizingHighlight => _isResizingHighlight;
        public bool IsManipulatingHighlight => _isResizingHighlight || _isDraggingHighlight;
        /// <summary>
        /// Whitespace counts as no mode, matching the IsNullOrWhiteSpace checks in the mouse
        /// handlers.
        /// </summary>
        public bool HasActiveSnipMode => !string.IsNullOrWhiteSpace(_currentSnipKey);

        public void SetSnipAutoMoveDirection(SnipAutoMoveDirection direction)
        {
            _snipAutoMoveDirection = direction;
        }

        /// <summary>
        /// Returns true when the key was consumed. Escape during a drag or resize puts back the
        /// rectangle saved at mouse-down and ends the gesture; any other key may move the Excel
        /// selection instead.
        /// </summary>
        public bool HandleKeyDown(Keys keyData)
        {
            if (keyData == Keys.Escape && (_isResizingHighlight || _isDraggingHighlight))
            {
                // Both targets are checked because only the one matching the active gesture is
                // set; the other is null.
                if (_resizeTarget != null)
                {
                    _resizeTarget.Rect = _resizeOriginalRect;
                }

                if (_dragTarget != null)
                {
                    _dragTarget.Rect = _dragOriginalRect;
                }

                _isResizingHighlight = false;
                _isDraggingHighlight = false;
                _activeResizeHandle = ResizeHandle.None;
                _resizeTarget = null;
                _dragTarget = null;
                // If restoring the saved auto-pan throws, the catch forces auto-pan on, and an
                // exception from that second call is not caught.
                try { _host.SetInteractionAutoPan(_autoPanBeforeResize); } catch { _host.SetInteractionAutoPan(true); }
                // Each host reset is wrapped on its own, so a failure in one still lets the
                // cursor, capture and repaint resets run.
                try { _host.SetInteractionCursor(Cursors.Default); } catch { }
                try { _host.SetInteractionMouseCapture(false); } catch { }
                try { _host.InvalidateInteractionSurfaces(); } catch { }
                return true;
            }

            return TryHandleExcelCellNavigationKey(keyData);
        }

        /// <summary>
        /// Maps arrow keys to one-cell moves of the Excel selection while a text-like snip mode is
        /// armed, so the user can pick the next target cell without leaving the viewer.
        /// </summary>
        private bool TryHandleExcelCellNavigationKey(Keys keyData)
        {
            if (!ShouldHandleExcelCellNavigation(keyData))
            {
                return false;
            }

            // Modifiers have already been rejected, so masking only strips any stray modifier bits
            // to leave the key code.
            var code = keyData & Keys.KeyCode;
            switch (code)
            {
                case Keys.Left:
                    // The move starts from the current active cell, not the last snipped cell.
                    // False is returned when Excel or the offset is unavailable, which lets the
                    // key fall through to the viewer.
                    return TryMoveFromExcelCell(Globals.ThisAddIn?.Application?.ActiveCell, SnipAutoMoveDirection.Left);
                case Keys.Up:
                    return TryMoveFromExcelCell(Globals.ThisAddIn?.Application?.ActiveCell, SnipAutoMoveDirection.Up);
                case Keys.Right:
                    return TryMoveFromExcelCell(Globals.ThisAddIn?.Application?.ActiveCell, SnipAutoMoveDirection.Right);
                case Keys.Down:
                    return TryMoveFromExcelCell(Globals.ThisAddIn?.Application?.ActiveCell, SnipAutoMoveDirection.Down);
                default:
                    return false;
            }
        }

        private bool ShouldHandleExcelCellNavigation(Keys keyData)
        {
            // Shift, Ctrl or Alt with an arrow is left to the viewer.
            if ((keyData & Keys.Modifiers) != Keys.None)
            {
                return false;
            }

            // An active resize, note mode or omit mode keeps the arrow keys for the viewer.
            if (_isResizingHighlight || _noteModeEnabled || _omitModeEnabled)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(_currentSnipKey))
            {
                return false;
            }

            var code = keyData & Keys.KeyCode;
            if (code is not (Keys.Left or Keys.Up or Keys.Right or Keys.Down))
            {
                return false;
            }

            // Only the text, table, status and sum keys enable navigation; any other snip key
            // returns false.
            return string.Equals(_currentSnipKey, "snip_text", StringComparison.OrdinalIgnoreCase)
                || string.Equals(_currentSnipKey, "snip_table", StringComparison.OrdinalIgnoreCase)
                || string.Equals(_currentSnipKey, SnipErrorKey, StringComparison.OrdinalIgnoreCase)
                || string.Equals(_currentSnipKey, SnipTickKey, StringComparison.OrdinalIgnoreCase)
                || string.Equals(_currentSnipKey, "snip_sum", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Moves the Excel selection one cell in the configured direction after a snip writes, so
        /// the next snip lands in the following cell.
        /// </summary>
        private void ApplyPostSnipAutoMove(Excel.Range? sourceCell)
        {
            if (_snipAutoMoveDirection == SnipAutoMoveDirection.None)
            {
                return;
            }

            TryMoveFromExcelCell(sourceCell, _snipAutoMoveDirection);
        }

        /// <summary>
        /// The move happens only when the highlight is still linked and its rectangle differs from
        /// the one before. Failed reprocessing puts originalRect back, so a failure does not move
        /// the selection.
        /// </summary>
        private void TryApplyPostSnipAutoMoveAfterHighlightChange(HighlightEntry? highlight, Rectangle geometryBeforeReprocess)
        {
            if (highlight == null || !highlight.HasLinkedCell)
            {
                return;
            }

            if (highlight.Rect == geometryBeforeReprocess)
            {
                return;
            }

            // The move starts from the highlight's linked cell, looked up again by workbook, sheet
            // and address, rather than from the active cell.
            ApplyPostSnipAutoMove(ResolveLinkedCell(highlight));
        }

        /// <summary>
        /// Shared by arrow keys and auto-move. Example: Down from B3 gives offset (1, 0) and
        /// selects B4. An offset past the sheet edge, such as Up from row 1, makes Excel raise an
        /// error, which the catch turns into false.
        /// </summary>
        private static bool TryMoveFromExcelCell(Excel.Range? sourceCell, SnipAutoMoveDirection direction)
        {
            if (sourceCell == null || direction == SnipAutoMoveDirection.None)
            {
                return false;
            }

            var rowOffset = 0;
            var columnOffset = 0;
            switch (direction)
            {
                case SnipAutoMoveDirection.Up:
                    rowOffset = -1;
                    break;
                case SnipAutoMoveDirection.Left:
                    columnOffset = -1;
                    break;
                case SnipAutoMoveDirection.Down:
                    rowOffset = 1;
                    break;
                case SnipAutoMoveDirection.Right:
                    columnOffset = 1;
                    break;
                default:
                    return false;
            }

            try
            {
                // Select can fail when the range is on a sheet that is not active, which can
                // happen when auto-moving from a linked cell; the catch reports false.
                Excel.Range? target = sourceCell.get_Offset(rowOffset, columnOffset);
                target?.Select();
                return target != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Arms a snip tool. Switching from a different key first runs DisableSnipMode, so the host
        /// hears the old key turn off before the new key turns on. Re-enabling the same key skips
        /// that step and only overwrites the settings.
        /// </summary>
        public void EnableSnipMode(
            string snipKey,
            string endpoint,
            Color? overrideColor,
            bool applyCellColor,
            bool isSumMode,
            bool keepSnipModeActive)
        {
            if (!string.IsNullOrEmpty(_currentSnipKey) && _currentSnipKey != snipKey)
            {
                DisableSnipMode();
            }

            _overrideSnipColor = overrideColor;
            _applyOverrideColorToCell = applyCellColor;
            _currentSnipKey = snipKey;
            _keepSnipModeActive = keepSnipModeActive;
            _isSumSnipMode = isSumMode;
            // Snip modes exclude note and omit modes; both flags are cleared even when
            // DisableSnipMode did not run.
            _omitModeEnabled = false;
            _noteModeEnabled = false;

            // Color priority: the explicit override, then the host's configured color for this
            // key, then the text snip color.
            var selectionColor = overrideColor ?? GetDefaultSnipColor(snipKey) ?? SnipColors.Text;
            // The selection handler and the continuous-strip selection both get the same color and
            // endpoint, so a selection drawn in either view uses the same settings.
            _host.SelectionHandler?.SetSelectionVisual(selectionColor);
            _host.SelectionHandler?.EnableSelectionMode(endpoint);
            _host.SetContinuousStripSelectionEndpoint(endpoint);
            _host.SetContinuousStripSelectionVisual(selectionColor);
            _host.SetInteractionCursor(Cursors.Cross);
            _host.NotifySnipModeChanged(_currentSnipKey, true);
        }

        /// <summary>
        /// Resets every mode flag, puts the strip endpoint back to "/ocr" and restores default
        /// visuals. The host is told a mode ended only when a key was set, so calling this twice
        /// sends one notification.
        /// </summary>
        public void DisableSnipMode()
        {
            _host.SelectionHandler?.DisableSelectionMode();
            _host.SelectionHandler?.ResetSelectionVisuals();
            _host.SetContinuousStripSelectionEndpoint("/ocr");
            _host.ResetContinuousStripSelectionVisuals();
            _host.SetInteractionCursor(Cursors.Default);
            _overrideSnipColor = null;
            _applyOverrideColorToCell = false;
            _omitModeEnabled = false;
            _noteModeEnabled = false;
            _keepSnipModeActive = false;
            if (!string.IsNullOrEmpty(_currentSnipKey))
            {
                _host.NotifySnipModeChanged(_currentSnipKey, false);
            }

            // The key is cleared only after the notification, so the host is told which key turned
            // off.
            _currentSnipKey = null;
            _isSumSnipMode = false;
        }

        /// <summary>
        /// Omit mode sets a flag and the hand cursor but configures no selection endpoint. Its work
        /// happens in HandleMouseClick, which removes the clicked highlight.
        /// </summary>
        public void EnableOmitMode(string omitKey)
        {
            DisableSnipMode();
            _omitModeEnabled = true;
            _currentSnipKey = omitKey;
            _host.SetInteractionCursor(Cursors.Hand);
            _host.NotifySnipModeChanged(_currentSnipKey, true);
        }

        /// <summary>
        /// Note mode sends selections to "/note", which HandleSelectionAsync turns into an empty
        /// note opened for inline editing.
        /// </summary>
        public void EnableNoteMode(string noteKey)
        {
            DisableSnipMode();
            _noteModeEnabled = true;
            _currentSnipKey = noteKey;

            _host.SelectionHandler?.SetSelectionVisual(SnipColors.Note);
            _host.SelectionHandler?.EnableSelectionMode("/note");
            _host.SetContinuousStripSelectionEndpoint("/note");
            _host.SetContinuousStripSelectionVisual(SnipColors.Note);
            _host.SetInteractionCursor(Cursors.Cross);
            _host.NotifySnipModeChanged(_currentSnipKey, true);
        }

        /// <summary>
        /// Redact mode sets no flag and is recognised only by the "/redact" endpoint. The key is
        /// still set, so HasActiveSnipMode is true and drag and resize stay off while it is armed.
        /// </summary>
        public void EnableRedactMode(string redactKey)
        {
            DisableSnipMode();
            _currentSnipKey = redactKey;

            _host.SelectionHandler?.SetSelectionVisual(Color.Black);
            _host.SelectionHandler?.EnableSelectionMode("/redact");
            _host.SetContinuousStripSelectionEndpoint("/redact");
            _host.SetContinuousStripSelectionVisual(Color.Black);
            _host.SetInteractionCursor(Cursors.Cross);
            _host.NotifySnipModeChanged(_currentSnipKey, true);
        }

        /// <summary>
        /// Reapplies the mode color after settings change. With no override, the host's color for
        /// the key is fetched and stored in _overrideSnipColor, so later refreshes keep using it
        /// even if the host's setting changes again.
        /// </summary>
        public void RefreshSelectionVisual()
        {
            if (string.IsNullOrEmpty(_currentSnipKey) || _host.SelectionHandler == null)
            {
                return;
            }

            if (_overrideSnipColor.HasValue)
            {
                _host.SelectionHandler.SetSelectionVisual(_overrideSnipColor.Value);
                _host.SetContinuousStripSelectionVisual(_overrideSnipColor.Value);
            }
            else if (_host.TryGetSnipColor(_currentSnipKey, out Color color))
            {
                _overrideSnipColor = color;
                _host.SelectionHandler.SetSelectionVisual(color);
                _host.SetContinuousStripSelectionVisual(color);
            }
        }

        /// <summary>
        /// Entry point for a finished selection, given in image coordinates. The mode fields and
        /// the host's document, image, page and path are copied first, because during the awaits
        /// the user can switch or disable the mode before the work finishes.
        /// </summary>
        public async Task HandleSelectionAsync(
            Rectangle rect,
            string endpoint,
            CancellationToken cancellationToken = default)
        {
            var snipKey = _currentSnipKey;
            var keepSnipModeActive = _keepSnipModeActive;
            var isSumSnipMode = _isSumSnipMode;
            var overrideSnipColor = _overrideSnipColor;
            var applyOverrideColorToCell = _applyOverrideColorToCell;
            DocumentEntry? document = _host.CurrentDocument;
            Bitmap? image = _host.CurrentImage;
            int page = _host.CurrentPage;
            string? filePath = _host.CurrentFilePath;
            // Redactions and notes are not wrapped in an undo snip. Every other endpoint opens one
            // here and closes it in finally with the success flag.
            var undoableSnip = !string.Equals(endpoint, "/redact", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(endpoint, "/note", StringComparison.OrdinalIgnoreCase);
            var completedSnip = false;

            if (undoableSnip)
            {
                CysaFenSnipUndoService.Instance.BeginSnip();
            }

            try
            {
                if (string.Equals(endpoint, "/redact", StringComparison.OrdinalIgnoreCase))
                {
                    ApplyRedaction(rect, document, image, page);
                    return;
                }

                if (string.Equals(endpoint, "/note", StringComparison.OrdinalIgnoreCase))
                {
                    HandleNoteSelection(rect, document, image, page);
                    return;
                }

                // Document and image may be null despite the ! operators;
                // HandleOcrAndExcelFlowAsync checks both and shows a message instead of throwing.
                completedSnip = await HandleOcrAndExcelFlowAsync(
                    rect,
                    endpoint,
                    overrideSnipColor,
                    applyOverrideColorToCell,
                    isSumSnipMode,
                    document!,
                    image!,
                    page,
                    filePath,
                    cancellationToken);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Cancellation is silent. Any other exception is shown to the user, and the undo
                // snip then closes as not completed.
                MessageBox.Show("OCR Error: " + ex.Message);
            }
            finally
            {
                if (undoableSnip)
                {
                    CysaFenSnipUndoService.Instance.CompleteSnip(completedSnip);
                }

                // Single-shot modes turn off here, but only if the mode is still the one that
                // started this selection, so a tool chosen while OCR ran is left armed. Redact
                // mode never turns off here.
                if (!keepSnipModeActive && !string.Equals(endpoint, "/redact", StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(snipKey)
                    && string.Equals(_currentSnipKey, snipKey, StringComparison.OrdinalIgnoreCase))
                {
                    DisableSnipMode();
                }
            }
        }

        /// <summary>
        /// A right click opens the snip context menu. A left click that forms the second of a quick
        /// pair is handled as a double click. Otherwise only omit and note modes act on a single
        /// click, against the topmost highlight under the pointer.
        /// </summary>
        public void HandleMouseClick(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                try
                {
                    ShowHighlightContextMenuIfNeeded(e.Location);
                }
                catch
                {
                }

                return;
            }

            // Runs before the mode check. A detected second click is consumed even in omit or note
            // mode, where HandleMouseDoubleClick then returns without acting.
            if (TryHandleCorrectionDoubleClick(e))
            {
                return;
            }

            if ((!_omitModeEnabled && !_noteModeEnabled) || e.Button != MouseButtons.Left)
            {
                return;
            }

            var doc = _host.CurrentDocument;
            if (doc == null || !_host.HasInteractionDocumentSurface())
            {
                return;
            }

            var eventSource = _host.InteractionMouseSource;
            if (!_host.TryClientToPageImage(eventSource, e.Location, out int page, out Point imgPt))
            {
                return;
            }

            // Walks backward so the last highlight in the list, which MoveSnipLayer treats as the
            // front layer, wins when several overlap.
            for (var i = doc.Highlights.Count - 1; i >= 0; i--)
            {
                var highlight = doc.Highlights[i];
                // Hit testing is in image coordinates on the clicked page. Table-cell overlays are
                // skipped, and search highlights are recognised here by their color.
                if (highlight.Page != page
                    || highlight.IsTableCellReferenceOverlay
                    || ImageViewerSearchController.IsSearchHighlightColor(highlight.Color))
                {
                    continue;
                }

                if (!highlight.Rect.Contains(imgPt))
                {
                    continue;
                }

                if (_omitModeEnabled)
                {
                    TryRemoveSnipHighlight(doc, highlight);
                    return;
                }

                if (_noteModeEnabled)
                {
                    EditHighlightNote(doc, highlight, i);
                    return;
                }
            }
        }

        /// <summary>
        /// Opens only when a linked, note, redaction or multidoc-extract highlight lies under the
        /// pointer. The document and target are stored in fields because the menu's click handlers
        /// run later and read them then.
        /// </summary>
        private void ShowHighlightContextMenuIfNeeded(Point clientPoint)
        {
            var doc = _host.CurrentDocument;
            if (doc == null || !_host.HasInteractionDocumentSurface())
            {
                return;
            }

            var eventSource = _host.InteractionMouseSource;
            if (!TryFindSnipHighlightAt(doc, eventSource, clientPoint, out var highlight))
            {
                return;
            }

            EnsureSnipContextMenuCreated();
            if (_snipContextMenu == null)
            {
                return;
            }

            _snipContextDocument = doc;
            _snipContextTarget = highlight;
            // Enabled, visible and text states are recomputed on every open, because one menu
            // instance serves all highlights.
            RefreshSnipContextMenuState(doc, highlight);

            try
            {
                // Falls back to the image viewer when the host has no separate context menu
                // surface, and the click point is remapped into that control's client space.
                var menuHost = _host.ContextMenuSurface ?? _host.ImageViewer;
                Point menuPoint = _host.MapToContextMenuClient(eventSource, clientPoint);
                _snipContextMenu.Show(menuHost, menuPoint);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds the menu once and rebuilds it if it was disposed. RefreshSnipContextMenuState
        /// finds items by Name, so the names given here must match the ones it looks up. If
        /// construction throws, the field becomes null and the caller skips showing the menu.
        /// </summary>
        private void EnsureSnipContextMenuCreated()
        {
            if (_snipContextMenu != null && !_snipContextMenu.IsDisposed)
            {
                return;
            }

            try
            {
                _snipContextMenu = new ContextMenuStrip();

                var jumpToCellItem = new ToolStripMenuItem("Move to referenced cell")
                {
                    Name = "jumpToCell"
                };
                // Handlers read _snipContextTarget at click time, so they act on whichever
                // highlight the menu was last opened for.
                jumpToCellItem.Click += (_, _) =>
                {
                    try
                    {
                        JumpToReferencedCell(_snipContextTarget);
                    }
                    catch
                    {
                    }
                };
                _snipContextMenu.Items.Add(jumpToCellItem);

                var moveForwardItem = new ToolStripMenuItem("Move snip forward")
                {
                    Name = "moveForward"
                };
                moveForwardItem.Click += (_, _) =>
                {
                    try
                    {
                        // The viewer repaints only when a swap actually happened.
                        if (MoveSnipLayer(_snipContextDocument, _snipContextTarget, forward: true))
                        {
                            _host.InvalidateInteractionSurfaces();
                        }
                    }
                    catch
                    {
                    }
                };
                _snipContextMenu.Items.Add(moveForwardItem);

                var moveBackwardItem = new ToolStripMenuItem("Move snip backward")
                {
                    Name = "moveBackward"
                };
                moveBackwardItem.Click += (_, _) =>
                {
                    try
                    {
                        if (MoveSnipLayer(_snipContextDocument, _snipContextTarget, forward: false))
                        {
                            _host.InvalidateInteractionSurfaces();
                        }
                    }
                    catch
                    {
                    }
                };
                _snipContextMenu.Items.Add(moveBackwardItem);

                _snipContextMenu.Items.Add(new ToolStripSeparator());

                var styleNoteItem = new ToolStripMenuItem("Style")
                {
                    Name = "styleNote"
                };
                styleNoteItem.Click += (_, _) =>
                {
                    try
                    {
                        // The index is looked up at click time because layering or removals may
                        // have moved the highlight since the menu opened. It is -1 when the
                        // highlight is gone, and StyleHighlightNote then removes nothing.
                        var index = _snipContextDocument?.Highlights?.FindIndex(h => ReferenceEquals(h, _snipContextTarget)) ?? -1;
                        StyleHighlightNote(_snipContextDocument, _snipContextTarget, index);
                    }
                    catch
                    {
                    }
                };
                _snipContextMenu.Items.Add(styleNoteItem);

                var noteTemplatesItem = new ToolStripMenuItem("Apply template")
                {
                    Name = "noteTemplates"
                };
                // This item has no click handler; its submenu is rebuilt from the saved templates
                // each time the menu opens.
                _snipContextMenu.Items.Add(noteTemplatesItem);

                var removeItem = new ToolStripMenuItem("Remove snip")
                {
                    Name = "removeSnip"
                };
                removeItem.Click += (_, _) =>
                {
                    try
                    {
                        TryRemoveSnipHighlight(_snipContextDocument, _snipContextTarget);
                    }
                    catch
                    {
                    }
                };
                _snipContextMenu.Items.Add(removeItem);
            }
            catch
            {
                // A half-built menu is dropped, so ShowHighlightContextMenuIfNeeded sees null and
                // shows nothing.
                _snipContextMenu = null;
            }
        }

        private void RefreshSnipContextMenuState(DocumentEntry? doc, HighlightEntry? highlight)
        {
            if (_snipContextMenu == null || _snipContextMenu.IsDisposed)
            {
                return;
            }

            // Both directions are evaluated against the same overlapping set that MoveSnipLayer
            // uses, so an enabled item always has a neighbour to swap with.
            var canForward = CanMoveSnipLayer(doc, highlight, forward: true);
            var canBackward = CanMoveSnipLayer(doc, highlight, forward: false);
            if (_snipContextMenu.Items["moveForward"] is ToolStripMenuItem moveForwardItem)
            {
                moveForwardItem.Enabled = canForward;
            }
            if (_snipContextMenu.Items["moveBackward"] is ToolStripMenuItem moveBackwardItem)
            {
                moveBackwardItem.Enabled = canBackward;
            }
            if (_snipContextMenu.Items["jumpToCell"] is ToolStripMenuItem jumpItem)
            {
                // Jumping needs a stored workbook, sheet and address; unlinked notes and
                // redactions leave the item disabled.
                jumpItem.Enabled = highlight?.HasLinkedCell == true;
            }

            if (_snipContextMenu.Items["styleNote"] is ToolStripMenuItem styleItem)
            {
                // Style appears only for note highlights. Other highlights that carry a note reach
                // StyleHighlightNote through note mode's click instead.
                styleItem.Visible = highlight?.IsNoteHighlight == true;
            }

            if (_snipContextMenu.Items["noteTemplates"] is ToolStripMenuItem templatesItem)
            {
                // The submenu is cleared and refilled from the saved templates on every open, so
                // template edits show up without rebuilding the menu.
                templatesItem.DropDownItems.Clear();
                var templates = NoteEditorForm.GetSavedTemplates(3);
                foreach (var template in templates)
                {
                    var templateItem = new ToolStripMenuItem(template.Name);
                    // Each lambda captures its own template, because the foreach variable is a
                    // fresh variable on each iteration in C#.
                    templateItem.Click += (_, _) =>
                    {
                        try
                        {
                            ApplyNoteTemplate(_snipContextDocument, _snipContextTarget, template);
                        }
                        catch
                        {
                        }
                    };
                    templatesItem.DropDownItems.Add(templateItem);
                }

                // Hidden when there are no templates, so an empty submenu is never shown.
                templatesItem.Visible = highlight?.IsNoteHighlight == true && templates.Count > 0;
            }

            if (_snipContextMenu.Items["removeSnip"] is ToolStripMenuItem removeItem)
            {
                removeItem.Enabled = CanRemoveSnipHighlight(doc, highlight);
                // The same item removes notes and snips; only its label changes.
                removeItem.Text = highlight?.IsNoteHighlight == true ? "Remove note" : "Remove snip";
            }
        }

        /// <summary>
        /// Removes by reference, not by equality, then lets the host clear the cell link for the
        /// removed highlight. Only redaction removals persist the viewer state straight away here.
        /// </summary>
        private bool TryRemoveSnipHighlight(DocumentEntry? doc, HighlightEntry? highlight)
        {
            if (!CanRemoveSnipHighlight(doc, highlight))
            {
                return false;
            }

            // The index is found again because CanRemoveSnipHighlight only proved membership.
            var index = doc!.Highlights.FindIndex(h => ReferenceEquals(h, highlight));
            if (index < 0)
            {
                return false;
            }

            var wasRedaction = highlight!.IsRedaction;
            doc.Highlights.RemoveAt(index);
            _host.ClearLinkedCell(highlight);
            _host.InvalidateInteractionSurfaces();
            _host.NotifyHighlightGeometryChanged();
            if (wasRedaction)
            {
                _host.PersistViewerStateAfterLocalChange();
            }

            return true;
        }

        /// <summary>
        /// Membership is tested by reference, so a different entry with the same rectangle does not
        /// count.
        /// </summary>
        private static bool CanRemoveSnipHighlight(DocumentEntry? doc, HighlightEntry? highlight)
        {
            return doc?.Highlights != null && highlight != null && doc.Highlights.Any(h => ReferenceEquals(h, highlight));
        }

        /// <summary>
        /// Hit test in the event source's client coordinates, topmost first, limited to highlights
        /// with a link, note, redaction or multidoc-extract endpoint. A failure for one candidate
        /// skips it instead of ending the search.
        /// </summary>
        private bool TryFindSnipHighlightAt(DocumentEntry doc, Control? eventSource, Point clientPointInSource, out HighlightEntry? highlight)
        {
            highlight = null;
            if (doc == null || eventSource == null)
            {
                return false;
            }

            for (var i = doc.Highlights.Count - 1; i >= 0; i--)
            {
                try
                {
                    var candidate = doc.Highlights[i];
                    if (candidate == null || candidate.IsSearchHighlight || candidate.IsTableCellReferenceOverlay)
                    {
                        continue;
                    }

                    // Multidoc-extract overlays take part even without a linked cell, so they can
                    // still be layered and removed.
                    var isMultiDocExtractOverlay = IsMultiDocExtractOverlayHighlight(candidate);

                    if (!candidate.HasLinkedCell && !isMultiDocExtractOverlay && !candidate.IsNoteHighlight && !candidate.IsRedaction)
                    {
                        continue;
                    }

                    var displayRect = _host.GetHighlightDisplayRect(eventSource, candidate);
                    if (displayRect.Contains(clientPointInSource))
                    {
                        highlight = candidate;
                        return true;
                    }
                }
                catch
                {
                }
            }

            return false;
        }

        /// <summary>
        /// Activates the owning workbook, then the sheet, then selects the cell, since Excel fails
        /// to select a cell on a sheet that is not active. Any COM failure is swallowed.
        /// </summary>
        private static void JumpToReferencedCell(HighlightEntry? highlight)
        {
            if (highlight == null || !highlight.HasLinkedCell)
            {
                return;
            }

            var targetCell = ResolveLinkedCell(highlight);
            if (targetCell == null)
            {
                return;
            }

            try
            {
                var ws = targetCell.Worksheet;
                ((Excel._Workbook?)(((Excel._Worksheet?)ws)?.Parent as Excel.Workbook))?.Activate();
                ((Excel._Worksheet?)ws)?.Activate();
                targetCell.Select();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Layer moves happen only within the set of highlights on the same page that overlap the
        /// anchor. The anchor's position in that set decides whether a step forward (later in the
        /// list) or backward is possible.
        /// </summary>
        private static bool CanMoveSnipLayer(DocumentEntry? doc, HighlightEntry? highlight, bool forward)
        {
            if (doc?.Highlights == null || highlight == null)
            {
                return false;
            }

            var layered = GetLayeredSnipIndices(doc, highlight);
            var currentPosition = layered.FindIndex(i => ReferenceEquals(doc.Highlights[i], highlight));
            if (currentPosition < 0)
            {
                return false;
            }

            return forward
                ? currentPosition < layered.Count - 1
                : currentPosition > 0;
        }

        /// <summary>
        /// Swaps the anchor with its neighbour in the overlapping set, which need not be its
        /// neighbour in the full list. Example: for Highlights [A, X, B] where A and B overlap and
        /// X does not, the set is [0, 2], and moving A forward gives [B, X, A].
        /// </summary>
        private static bool MoveSnipLayer(DocumentEntry? doc, HighlightEntry? highlight, bool forward)
        {
            if (doc?.Highlights == null || highlight == null)
            {
                return false;
            }

            var layered = GetLayeredSnipIndices(doc, highlight);
            var currentPosition = layered.FindIndex(i => ReferenceEquals(doc.Highlights[i], highlight));
            if (currentPosition < 0)
            {
                return false;
            }

            // One step only; the range check makes moving past either end of the set a no-op that
            // returns false.
            var swapPosition = forward ? currentPosition + 1 : currentPosition - 1;
            if (swapPosition < 0 || swapPosition >= layered.Count)
            {
                return false;
            }

            var currentIndex = layered[currentPosition];
            var targetIndex = layered[swapPosition];
            var tmp = doc.Highlights[currentIndex];
            doc.Highlights[currentIndex] = doc.Highlights[targetIndex];
            doc.Highlights[targetIndex] = tmp;
            return true;
        }

        /// <summary>
        /// Returns indices into doc.Highlights in list order, so the set is sorted by layer. The
        /// anchor is kept whenever it passes the type filters, because the overlap test is skipped
        /// for it.
        /// </summary>
        private static List<int> GetLayeredSnipIndices(DocumentEntry doc, HighlightEntry anchor)
        {
            var result = new List<int>();
            if (doc?.Highlights == null || anchor == null)
            {
                return result;
            }

            var anchorRect = anchor.Rect;
            for (var i = 0; i < doc.Highlights.Count; i++)
            {
                var h = doc.Highlights[i];
                if (h == null || h.Page != anchor.Page || h.IsSearchHighlight || h.IsTableCellReferenceOverlay)
                {
                    continue;
                }

                var isMultiDocExtractOverlay = IsMultiDocExtractOverlayHighlight(h);
                if (!h.HasLinkedCell && !isMultiDocExtractOverlay && !h.IsNoteHighlight && !h.IsRedaction)
                {
                    continue;
                }

                // Any overlap with the anchor's rectangle, even a single pixel, puts a highlight
                // in the set.
                if (!ReferenceEquals(h, anchor) && !h.Rect.IntersectsWith(anchorRect))
                {
                    continue;
                }

                result.Add(i);
            }


            return result;
        }

        /// <summary>
        /// First tries to edit a note under the pointer, counting the note box drawn for it as well
        /// as its rectangle. Only when no mode is armed does it fall back to the value-correction
        /// prompt for a linked snip.
        /// </summary>
        public void HandleMouseDoubleClick(MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left)
            {
                return;
            }

            // An active resize and the note and omit modes keep their own click handling.
            if (_isResizingHighlight || _omitModeEnabled || _noteModeEnabled)
            {
                return;
            }

            var doc = _host.CurrentDocument;
            if (doc == null || !_host.HasInteractionDocumentSurface())
            {
                return;
            }

            var eventSource = _host.InteractionMouseSource;
            if (TryFindEditableHighlightAt(doc, eventSource, e.Location, out var noteHighlight, out var noteHighlightIndex))
            {
                EditHighlightNote(doc, noteHighlight!, noteHighlightIndex);
                return;
            }

            // With a snip mode armed, the double click stays with the selection tool instead of
            // opening a correction prompt.
            if (!string.IsNullOrWhiteSpace(_currentSnipKey))
            {
                return;
            }

            TryHandleSnipCorrectionDoubleClick(doc, eventSource, e.Location);
        }

        /// <summary>
        /// Starts a resize when the pointer is on one of the hovered highlight's eight handles, and
        /// otherwise starts a drag of the whole highlight. Nothing happens while any mode is armed.
        /// </summary>
        public void HandleMouseDown(MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left || _host.CurrentDocument == null || !_host.HasInteractionDocumentSurface())
            {
                return;
            }

            if (_noteModeEnabled || _omitModeEnabled || !string.IsNullOrWhiteSpace(_currentSnipKey))
            {
                return;
            }

            // Acts on the host's current hovered highlight; no hit test is done here.
            var hovered = _host.HoveredHighlight;
            if (!CanResizeHighlight(hovered))
            {
                return;
            }

            var eventSource = _host.InteractionMouseSource;
            var handle = GetResizeHandleAtPoint(hovered!, e.Location, eventSource);
            if (handle != ResizeHandle.None)
            {
                BeginHighlightResize(hovered!, handle);
                return;
            }

            // Auto-pan is saved and then turned off, so dragging the highlight does not also pan
            // the image. The mouse is captured so that moves outside the control still reach
            // UpdateDragging.
            _isDraggingHighlight = true;
            _autoPanBeforeResize = _host.ImageViewer.AutoPan;
            _host.SetInteractionAutoPan(false);
            _dragTarget = hovered;
            _dragOriginalRect = hovered!.Rect;
            _dragWorkingRect = hovered.Rect;
            // The start point is mapped against the highlight's own page, the same mapping
            // UpdateDragging uses, so the offsets compare like with like.
            _dragStartImagePoint = _host.MapClientToImageForPage(eventSource, e.Location, hovered.Page);
            _host.SetInteractionCursor(Cursors.SizeAll);
            _host.SetInteractionMouseCapture(true);
        }

        /// <summary>
        /// Finishes a drag or resize. Auto-pan and mouse capture are restored before any await. An
        /// unchanged rectangle ends the gesture. Otherwise table snips and linked snips are
        /// extracted again from the new rectangle, while notes and unlinked highlights are only
        /// repainted.
        /// </summary>
        public async Task HandleMouseUpAsync(MouseEventArgs e)
        {
            if (!_isResizingHighlight && !_isDraggingHighlight)
            {
                return;
            }

            try { _host.SetInteractionAutoPan(_autoPanBeforeResize); } catch { _host.SetInteractionAutoPan(true); }
            try { _host.SetInteractionMouseCapture(false); } catch { }

            if (_isDraggingHighlight)
            {
                _isDraggingHighlight = false;
                // Gesture state is cleared before any await; the local keeps the target for the
                // work below.
                var dragTarget = _dragTarget;
                _dragTarget = null;
                _host.SetInteractionCursor(Cursors.Default);

                // A click without movement leaves the rectangle equal to the original and does
                // nothing more.
                if (dragTarget == null || dragTarget.Rect == _dragOriginalRect)
                {
                    return;
                }

                // Table snips are tested before the note-or-unlinked branch, so a table highlight
                // is reprocessed even without a resolvable linked cell, in which case the active
                // cell is used.
                if (IsTableEndpoint(dragTarget.SnipEndpoint))
                {
                    await ReprocessResizedHighlightAsync(dragTarget, _dragOriginalRect);
                    TryApplyPostSnipAutoMoveAfterHighlightChange(dragTarget, _dragOriginalRect);
                    _host.NotifyHighlightGeometryChanged();
                    return;
                }

                if (dragTarget.IsNoteHighlight || !dragTarget.HasLinkedCell)
                {
                    if (!dragTarget.IsNoteHighlight)
                    {
                        // An unlinked non-note highlight is moved to the current page; a note
                        // keeps its page.
                        dragTarget.Page = _host.CurrentPage;
                    }
                    _host.InvalidateInteractionSurfaces();
                    _host.NotifyHighlightGeometryChanged();
                    // Only redactions persist straight away; other changes are reported through
                    // NotifyHighlightGeometryChanged.
                    if (dragTarget.IsRedaction)
                    {
                        _host.PersistViewerStateAfterLocalChange();
                    }
                    return;
                }

                // Linked non-table snips rewrite their cell from the new rectangle, and then
                // auto-move when the rectangle actually changed.
                await ReprocessResizedHighlightAsync(dragTarget, _dragOriginalRect);
                TryApplyPostSnipAutoMoveAfterHighlightChange(dragTarget, _dragOriginalRect);
                _host.NotifyHighlightGeometryChanged();
                return;
            }

            // Resize branch with the same three outcomes as the drag branch, using the resize
            // originals.
            _isResizingHighlight = false;
            var target = _resizeTarget;
            _resizeTarget = null;
            _activeResizeHandle = ResizeHandle.None;

            if (target == null || target.Rect == _resizeOriginalRect)
            {
                return;
            }

            if (IsTableEndpoint(target.SnipEndpoint))
            {
                await ReprocessResizedHighlightAsync(target, _resizeOriginalRect);
                TryApplyPostSnipAutoMoveAfterHighlightChange(target, _resizeOriginalRect);
                _host.NotifyHighlightGeometryChanged();
                return;
            }

            if (target.IsNoteHighlight || !target.HasLinkedCell)
            {
                if (!target.IsNoteHighlight)
                {
                    target.Page = _host.CurrentPage;
                }
                _host.InvalidateInteractionSurfaces();
                _host.NotifyHighlightGeometryChanged();
                if (target.IsRedaction)
                {
                    _host.PersistViewerStateAfterLocalChange();
                }
                return;
            }

            await ReprocessResizedHighlightAsync(target, _resizeOriginalRect);
            TryApplyPostSnipAutoMoveAfterHighlightChange(target, _resizeOriginalRect);
            _host.NotifyHighlightGeometryChanged();
        }

        /// <summary>
        /// During a gesture it only updates the rectangle. Otherwise it picks the cursor: a cross
        /// while a snip mode is armed, a sizing arrow over a handle, the move cursor over the
        /// hovered highlight, and the default cursor elsewhere.
        /// </summary>
        public void HandleMouseMove(MouseEventArgs e)
        {
            if (_host.CurrentDocument == null || !_host.HasInteractionDocumentSurface())
            {
                return;
            }

            var eventSource = _host.InteractionMouseSource;
            if (_isResizingHighlight)
            {
                UpdateResizing(e.Location, eventSource);
                return;
            }

            if (_isDraggingHighlight)
            {
                UpdateDragging(e.Location, eventSource);
                return;
            }

            // Note and omit modes keep the cursor their enable call set.
            if (_noteModeEnabled || _omitModeEnabled)
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(_currentSnipKey))
            {
                _host.SetInteractionCursor(Cursors.Cross);
                return;
            }

            var hovered = _host.HoveredHighlight;
            if (!CanResizeHighlight(hovered))
            {
                _host.SetInteractionCursor(Cursors.Default);
                return;
            }

            var handle = GetResizeHandleAtPoint(hovered!, e.Location, eventSource);
            if (handle != ResizeHandle.None)
            {
                _host.SetInteractionCursor(GetCursorForHandle(handle));

                return;
            }

            _host.SetInteractionCursor(Cursors.SizeAll);

        }

        /// <summary>
        /// Same setup as a drag start, plus the grabbed handle. The resize always works from the
        /// rectangle saved here.
        /// </summary>
        private void BeginHighlightResize(HighlightEntry hovered, ResizeHandle handle)
        {
            _isResizingHighlight = true;
            _autoPanBeforeResize = _host.ImageViewer.AutoPan;
            _host.SetInteractionAutoPan(false);
            _resizeTarget = hovered;
            _resizeOriginalRect = hovered.Rect;
            _resizeWorkingRect = hovered.Rect;
            _activeResizeHandle = handle;
            _host.SetInteractionCursor(GetCursorForHandle(handle));
            _host.SetInteractionMouseCapture(true);
        }

        /// <summary>
        /// Search highlights, table-cell overlays and highlights with a page below 1 are never
        /// editable. Redactions are editable without a link; other highlights need a link, a note,
        /// or a multidoc-extract endpoint.
        /// </summary>
        private static bool CanResizeHighlight(HighlightEntry? highlight)
        {
            if (highlight == null)
            {
                return false;
            }

            if (highlight.IsSearchHighlight || highlight.IsTableCellReferenceOverlay || highlight.Page < 1)
            {
                return false;
            }

            if (highlight.IsRedaction)
            {
                return true;
            }

            return highlight.HasLinkedCell || highlight.IsNoteHighlight || IsMultiDocExtractOverlayHighlight(highlight);
        }

        /// <summary>
        /// Matches the text anywhere in the endpoint, ignoring case; a null endpoint never matches.
        /// </summary>
        private static bool IsMultiDocExtractOverlayHighlight(HighlightEntry? highlight)
        {
            return (highlight?.SnipEndpoint ?? string.Empty)
                .IndexOf("multidoc_extract", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Opens a value prompt for the topmost linked text or sum snip under the point and writes
        /// the answer into its linked cell. Input starting with "=" is set as a formula, and
        /// anything else goes through the Excel service's snip-value writer. Cancel leaves the cell
        /// untouched.
        /// </summary>
        private void TryHandleSnipCorrectionDoubleClick(DocumentEntry doc, Control? eventSource, Point clientPoint)
        {
            if (doc == null || !_host.HasInteractionDocumentSurface())
            {
                return;
            }

            if (!_host.TryClientToPageImage(eventSource, clientPoint, out int page, out Point imgPt))
            {
                return;
            }

            for (var i = doc.Highlights.Count - 1; i >= 0; i--)
            {
                var highlight = doc.Highlights[i];
                if (highlight == null)
                {
                    continue;
                }

                if (highlight.Page != page
                    || highlight.IsSearchHighlight
                    || highlight.IsRedaction
                    || !highlight.HasLinkedCell
                    || highlight.IsTableCellReferenceOverlay)
                {
                    continue;
                }

                if (!highlight.Rect.Contains(imgPt))
                {
                    continue;
                }

                if (!ShouldAllowManualCorrection(highlight))
                {
                    continue;
                }

                // If no cell is resolved, the loop ends without trying highlights underneath.
                var linkedCell = ResolveLinkedCell(highlight);
                if (linkedCell == null)
                {
                    return;
                }

                try
                {
                    var currentValue = string.Empty;
                    try
                    {
                        // Value2 gives the underlying value without number formatting. A read
                        // failure leaves the prompt empty.
                        currentValue = Convert.ToString(linkedCell.Value2) ?? string.Empty;
                    }
                    catch
                    {
                    }

                    var dialogTitle = highlight.IsSumSnip ? "Correct Sum Snip Value" : "Correct Snip Value";
                    var corrected = PromptForSnipValue(currentValue, dialogTitle);
                    if (corrected == null)
                    {
                        // Cancel ends the method the same way as the return below; break only
                        // skips the write.
                        break;
                    }

                    if (corrected.StartsWith("=", StringComparison.Ordinal))
                    {
                        linkedCell.Formula = corrected;
                    }
                    else
                    {
                        // Plain values go through the service so they are stored as a snip result
                        // rather than raw text.
                        ExcelService.WriteSnipValue(linkedCell, corrected);
                    }
                }
                catch (Exception ex)
                {
                    // COM errors from the write are shown to the user, and no other highlight is
                    // tried.
                    MessageBox.Show("Could not update linked cell: " + ex.Message);
                }

                return;
            }
        }

        private Color? GetDefaultSnipColor(string snipKey)
        {
            // Null when the host has no color for the key, so callers can fall back further.
            return _host.TryGetSnipColor(snipKey, out Color color) ? color : null;
        }

        /// <summary>
        /// Any highlight with non-blank note text counts, not only note highlights. A hit is either
        /// inside the highlight's display rectangle or inside the note box computed for it within
        /// the viewport.
        /// </summary>
        private bool TryFindEditableHighlightAt(
            DocumentEntry doc,
            Control? eventSource,
            Point clientPoint,
            out HighlightEntry? highlight,
            out int highlightIndex)
        {
            highlight = null;
            highlightIndex = -1;

            if (doc == null || eventSource == null || !_host.HasInteractionDocumentSurface())
            {
                return false;
            }

            // The viewport size bounds where a note box can be drawn, so hits are tested against
            // the box as actually shown.
            var localViewport = _host.GetInteractionViewportClientSize(eventSource);

            for (var i = doc.Highlights.Count - 1; i >= 0; i--)
            {
                var candidate = doc.Highlights[i];
                if (candidate.IsTableCellReferenceOverlay || string.IsNullOrWhiteSpace(candidate.Note))
                {
                    continue;
                }

                var displayRect = _host.GetHighlightDisplayRect(eventSource, candidate);
                if (displayRect.IsEmpty)
                {
                    continue;
                }

                if (displayRect.Contains(clientPoint))
                {
                    highlight = candidate;
                    highlightIndex = i;
                    return true;
                }

                if (HighlightManager.TryGetVisibleNoteBounds(displayRect, candidate, localViewport, true, out Rectangle visibleBounds)
                    && visibleBounds.Contains(clientPoint))
                {
                    highlight = candidate;
                    highlightIndex = i;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Note highlights are edited inline; any other highlight with a note goes to the style
        /// dialog. Before inline editing, a drag or resize in progress is cancelled, so the
        /// rectangle goes back to its mouse-down position first.
        /// </summary>
        private void EditHighlightNote(DocumentEntry doc, HighlightEntry highlight, int highlightIndex)
        {
            if (doc == null || highlight == null)
            {
                return;
            }

            if (highlight.IsNoteHighlight)
            {
                CancelHighlightManipulationForInlineEdit();
                _host.BeginInlineNoteEdit(doc, highlight, false);
                return;
            }

            StyleHighlightNote(doc, highlight, highlightIndex);
        }

        /// <summary>
        /// Runs the host's note dialog seeded with the current values. Blank text deletes a note
        /// highlight outright, but on other highlights it only clears the note and resets its style
        /// to the defaults. Non-blank text is trimmed, and a note highlight is always shown on the
        /// image whatever the checkbox says.
        /// </summary>
        private void StyleHighlightNote(DocumentEntry doc, HighlightEntry highlight, int highlightIndex)
        {
            if (doc == null || highlight == null)
            {
                return;
            }

            if (!_host.TryPromptForNote(
                    highlight.Note,
                    highlight.ShowNoteOnImage,
                    highlight.NoteTextColor,
                    highlight.NoteBackgroundColor,
                    highlight.NoteFontSize,
                    highlight.IsNoteHighlight,
                    out var noteText,
                    out var showOnImage,
                    out var textColor,
                    out var backgroundColor,
                    out var fontSize))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(noteText))
            {
                if (highlight.IsNoteHighlight)
                {
                    // The index comes from the caller. A -1 from the context menu, when the target
                    // has vanished, is out of range and removes nothing.
                    if (highlightIndex >= 0 && highlightIndex < doc.Highlights.Count)
                    {
                        doc.Highlights.RemoveAt(highlightIndex);
                    }
                }
                else
                {
                    highlight.Note = null;
                    highlight.ShowNoteOnImage = false;
                    highlight.NoteTextColor = Utils.DefaultNoteTextColor;
                    highlight.NoteBackgroundColor = Utils.DefaultNoteBackgroundColor;
                    highlight.NoteFontSize = Utils.DefaultNoteFontSize;
                }
            }
            else
            {
                highlight.Note = noteText.Trim();
                highlight.ShowNoteOnImage = highlight.IsNoteHighlight || showOnImage;
                highlight.NoteTextColor = textColor;
                highlight.NoteBackgroundColor = backgroundColor;
                highlight.NoteFontSize = fontSize;
                if (highlight.IsNoteHighlight)
                {
                    // The inline note box grows to fit the new text or font size.
                    _host.GrowInlineNoteToFit(highlight);
                }
            }

            // A dialog cancel returned earlier, so the repaint and geometry notice run only after
            // a real change.
            _host.InvalidateInteractionSurfaces();
            _host.NotifyHighlightGeometryChanged();
        }

        /// <summary>
        /// Applies only to note highlights. Colors that fail to parse and non-positive font sizes
        /// fall back to the defaults, and the resulting style becomes the host's preferred style
        /// for new notes.
        /// </summary>
        private void ApplyNoteTemplate(DocumentEntry doc, HighlightEntry highlight, NoteEditorForm.NoteTemplatePreset template)
        {
            if (doc == null || highlight == null || template == null || !highlight.IsNoteHighlight)
            {
                return;
            }

            highlight.Note = (template.NoteText ?? string.Empty).Trim();
            highlight.ShowNoteOnImage = true;
            highlight.NoteTextColor = Utils.TryParseHex(template.NoteTextColor, out var textColor)
                ? textColor
                : Utils.DefaultNoteTextColor;
            highlight.NoteBackgroundColor = Utils.TryParseHex(template.NoteBackgroundColor, out var backgroundColor)
                ? backgroundColor
                : Utils.DefaultNoteBackgroundColor;
            // A template font size of 0 or below means "use the default".
            highlight.NoteFontSize = template.NoteFontSize > 0f ? template.NoteFontSize : Utils.DefaultNoteFontSize;

            _host.SetPreferredNoteStyle(
                highlight.NoteTextColor,
                highlight.NoteBackgroundColor,
                highlight.NoteFontSize);
            _host.GrowInlineNoteToFit(highlight);
            _host.InvalidateInteractionSurfaces();
            _host.NotifyHighlightGeometryChanged();
        }

        /// <summary>
        /// Same reset as the Escape path in HandleKeyDown, but without the repaint.
        /// </summary>
        private void CancelHighlightManipulationForInlineEdit()
        {
            if (_resizeTarget != null)
            {
                _resizeTarget.Rect = _resizeOriginalRect;
            }

            if (_dragTarget != null)
            {
                _dragTarget.Rect = _dragOriginalRect;
            }

            _isResizingHighlight = false;
            _isDraggingHighlight = false;
            _activeResizeHandle = ResizeHandle.None;
            _resizeTarget = null;
            _dragTarget = null;

            try { _host.SetInteractionAutoPan(_autoPanBeforeResize); } catch { _host.SetInteractionAutoPan(true); }
            try { _host.SetInteractionCursor(Cursors.Default); } catch { }
            try { _host.SetInteractionMouseCapture(false); } catch { }
        }

        /// <summary>
        /// Clamps the selection to the page bitmap and stores it as an opaque black redaction
        /// highlight; the bitmap pixels are not changed here. A page below 1 is treated as page 1.
        /// </summary>
        private bool ApplyRedaction(Rectangle rect, DocumentEntry? document, Bitmap? image, int page)
        {
            if (document == null)
            {
                return false;
            }

            Bitmap? pageBitmap = null;
            try
            {
                // Prefers the rendered page, so clamping uses that page's size; rendering errors
                // fall back to the image passed in.
                pageBitmap = _host.DocumentManager?.GetOrRenderPage(document, Math.Max(1, page));
            }
            catch
            {
            }

            pageBitmap ??= image;
            if (pageBitmap == null)
            {
                return false;
            }

            Rectangle clamped = rect;
            // Example: a 100x50 selection at (950, 10) on a 1000x800 page clamps to 50x50 at (950,
            // 10); a selection fully outside the page has zero width and is rejected.
            clamped.Intersect(new Rectangle(Point.Empty, pageBitmap.Size));
            if (clamped.Width <= 0 || clamped.Height <= 0)
            {
                return false;
            }

            AddFreeHighlightToDocument(document, Math.Max(1, page), clamped, Color.FromArgb(255, Color.Black), isRedaction: true);
            _host.InvalidateInteractionSurfaces();
            _host.PersistViewerStateAfterLocalChange();
            return true;
        }

        /// <summary>
        /// Creates an empty note at the selection and opens the inline editor. The note is not
        /// persisted here.
        /// </summary>
        private void HandleNoteSelection(Rectangle rect, DocumentEntry? document, Bitmap? image, int page)
        {
            if (document == null || image == null)
            {
                return;
            }

            Rectangle clamped = rect;
            clamped.Intersect(new Rectangle(Point.Empty, image.Size));
            if (clamped.Width <= 0 || clamped.Height <= 0)
            {
                return;
            }

            // A note is at least 32x24 and never larger than the image. Example: a 10x10 drag at
            // (995, 5) on a 1000x800 image clamps to 5x10, grows to 32x24, and X is pulled back to
            // 1000 - 32 = 968 so the note stays on the page.
            int defaultWidth = Math.Min(image.Width, Math.Max(32, clamped.Width));
            int defaultHeight = Math.Min(image.Height, Math.Max(24, clamped.Height));
            clamped = new Rectangle(
                Math.Max(0, Math.Min(clamped.X, image.Width - defaultWidth)),
                Math.Max(0, Math.Min(clamped.Y, image.Height - defaultHeight)),
                defaultWidth,
                defaultHeight);

            // New notes take the host's preferred style, which ApplyNoteTemplate updates.
            _host.GetPreferredNoteStyle(
                out Color textColor,
                out Color backgroundColor,
                out float fontSize);

            HighlightEntry noteHighlight = AddNoteHighlightToDocument(
                document,
                page,
                clamped,
                string.Empty,
                textColor,
                backgroundColor,
                fontSize);

            _host.InvalidateInteractionSurfaces();
            _host.BeginInlineNoteEdit(document, noteHighlight, true);
        }

        /// <summary>
        /// Main pipeline for an interactive snip into the active cell. It tries, in order, the
        /// table column dialog, a tick or error marker, the document's text layer, then the host
        /// OCR service. Each exit sets an outcome label that the finally block logs with the
        /// elapsed time. True means something was written or highlighted.
        /// </summary>
        private async Task<bool> HandleOcrAndExcelFlowAsync(
            Rectangle realRect,
            string endpoint,
            Color? overrideSnipColor,
            bool applyOverrideColorToCell,
            bool isSumSnipMode,
            DocumentEntry document,
            Bitmap sourceImage,
            int selectionPage,
            string? selectionFilePath,
            CancellationToken cancellationToken = default)
        {
            if (document == null)
            {
                MessageBox.Show("No document is currently loaded. Please load a document before running OCR.");
                return false;
            }
            if (sourceImage == null)
            {
                MessageBox.Show("No image is currently displayed.");
                return false;
            }

            // Output always goes to the cell that is active when the selection finishes.
            Excel.Range? targetCell = Globals.ThisAddIn?.Application?.ActiveCell;
            if (targetCell == null)
            {
                MessageBox.Show("No active cell selected to receive OCR output.");
                return false;
            }

            // Table flow handles overwrite prompts inside its own confirmation step.
            if (!IsTableEndpoint(endpoint) && ShouldPromptForOverwrite && !_host.ExcelService.ConfirmOverwriteIfNeeded(targetCell, "CysaFen snip result"))
            {
                return false;
            }

            var swInteractive = Stopwatch.StartNew();
            var interactiveOutcome = "running";
            // Built before any await; _currentSnipKey is read live, and is still the starting mode
            // at this point.
            var interactiveDetails =
                $"snipKey={_currentSnipKey ?? "<null>"} endpoint={endpoint} page={selectionPage} sum={isSumSnipMode} rect={realRect.Width}x{realRect.Height} doc={document?.DisplayName ?? "?"}";
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (IsTableEndpoint(endpoint))
                {
                    var handled = await HandleTableSnipWithPopupAsync(
                        targetCell,
                        realRect,
                        endpoint,
                        overrideSnipColor,
                        applyOverrideColorToCell,
                        isSumSnipMode,
                        document!,
                        sourceImage,
                        selectionPage,
                        selectionFilePath,
                        cancellationToken);
                    interactiveOutcome = "table";
                    return handled;
                }

                // Status markers depend on the snip key rather than the endpoint and need no text
                // extraction at all.
                if (TryGetStatusSnipMarker(_currentSnipKey, overrideSnipColor, out var statusMarkerText, out var statusMarkerColor))
                {
                    CompleteStatusSnip(
                        document,
                        targetCell,
                        realRect,
                        selectionPage,
                        selectionFilePath,
                        _currentSnipKey!,
                        statusMarkerText,
                        statusMarkerColor);
                    interactiveOutcome = "status";
                    return true;
                }

                // Gives a PDF's text layer a bounded time to load, so the layout path below has
                // data to read.
                await TryEnsureLayoutTextReadyForSnipAsync(document, endpoint, selectionPage);

                // Passing null as the preferred highlight color lets the override or the cell's
                // color decide.
                if (await TryHandleLayoutTextSnipAsync(
                        targetCell,
                        realRect,
                        endpoint,
                        overrideSnipColor,
                        applyOverrideColorToCell,
                        isSumSnipMode,
                        null,
                        document,
                        selectionPage,
                        selectionFilePath,
                        sourceImage,
                        cancellationToken))
                {
                    interactiveOutcome = "layout_text";
                    return true;
                }

                // The OCR service call below receives no cell argument, so the target cell is
                // selected first.
                TrySelectCell(targetCell);

                OcrResult result = await _host.OcrService.HandleOcrAndExcelFlowAsync(
                    sourceImage,
                    realRect,
                    endpoint,
                    selectionPage,
                    selectionFilePath,
                    overrideSnipColor,
                    applyOverrideColorToCell,
                    isSumSnipMode,
                    document,
                    cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                if (!result.Success)
                {
                    interactiveOutcome = "ocr_failed";
                    MessageBox.Show(result.ErrorMessage ?? "OCR operation failed.");
                    return false;
                }

                // The service reports which cell it wrote; with none, only a free highlight is
                // kept.
                if (result.TargetCell != null)
                {
                    interactiveOutcome = "ocr_cell";
                    AddHighlightForCellToDocument(document, result.TargetCell, realRect, selectionPage, _host.ExcelService, result.CellColor, endpoint, isSumSnipMode);
                    // Auto-move starts from the cell the service reports, which may differ from
                    // targetCell.
                    ApplyPostSnipAutoMove(result.TargetCell);
                }
                else
                {
                    interactiveOutcome = "ocr_free_highlight";
                    // When no Excel cell was written, keep a local highlight.
                    AddFreeHighlightToDocument(document, selectionPage, realRect, result.CellColor);
                }

                _host.InvalidateInteractionSurfaces();
                return true;
            }
            catch (OperationCanceledException)
            {
                interactiveOutcome = "cancelled";
                return false;
            }
            catch (Exception ex)
            {
                interactiveOutcome = "exception:" + ex.GetType().Name;
                MessageBox.Show("OCR Error: " + ex.Message);
                return false;
            }
            finally
            {
                // The log line is written on every exit, including cancellation and early returns
                // from the table and status branches.
                CysaFenDebugLog.LogTiming("Snip", "InteractiveSnip " + interactiveOutcome, swInteractive.ElapsedMilliseconds, interactiveDetails);
            }
        }

        /// <summary>
        /// True only for the tick and error keys, compared without regard to case.
        /// </summary>
        private static bool IsStatusSnipKey(string? snipKey)
        {
            return string.Equals(snipKey, SnipTickKey, StringComparison.OrdinalIgnoreCase)
                || string.Equals(snipKey, SnipErrorKey, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A tick maps to a check mark and an error to "X"; an override color replaces the default
        /// marker color.
        /// </summary>
        private static bool TryGetStatusSnipMarker(string? snipKey, Color? overrideColor, out string markerText, out Color markerColor)
        {
            markerText = null!;
            markerColor = Color.Empty;

            if (string.Equals(snipKey, SnipTickKey, StringComparison.OrdinalIgnoreCase))
            {
                markerText = "✓";
                markerColor = overrideColor ?? SnipColors.Tick;
                return true;
            }

            if (string.Equals(snipKey, SnipErrorKey, StringComparison.OrdinalIgnoreCase))
            {
                markerText = "X";
                markerColor = overrideColor ?? SnipColors.Error;
                return true;
            }

            return false;
        }

        private void FormatStatusSnipCell(Excel.Range cell, Color backgroundColor)
        {
            _host.ExcelService.ApplyStatusSnipCellFormatting(cell, backgroundColor);
        }

        /// <summary>
        /// Recognises a status snip first by its stored endpoint and otherwise by its linked cell
        /// already holding a check mark or "X". In both cases a non-empty highlight color beats the
        /// default. Reprocessing uses this so a moved status snip rewrites its marker instead of
        /// running OCR.
        /// </summary>
        private static bool TryResolveStatusSnipMarker(
            HighlightEntry? highlight,
            Excel.Range? cell,
            out string markerText,
            out Color markerColor)
        {
            markerText = null!;
            markerColor = Color.Empty;

            if (highlight == null)
            {
                return false;
            }

            if (IsStatusSnipKey(highlight.SnipEndpoint)
                && TryGetStatusSnipMarker(highlight.SnipEndpoint, null, out markerText, out markerColor))
            {
                if (!highlight.Color.IsEmpty)
                {
                    markerColor = highlight.Color;
                }

                return true;
            }

            if (cell == null)
            {
                return false;
            }

            // Trimmed so a marker with stray spaces still matches. A read failure leaves null,
            // which matches neither marker.
            string? cellText = null;
            try
            {
                cellText = Convert.ToString(cell.Value2)?.Trim();
            }
            catch
            {
            }

            if (IsTickMarkerCellText(cellText))
            {
                markerText = "✓";
                markerColor = !highlight.Color.IsEmpty ? highlight.Color : SnipColors.Tick;
                return true;
            }

            if (IsErrorMarkerCellText(cellText))
            {
                markerText = "X";
                markerColor = !highlight.Color.IsEmpty ? highlight.Color : SnipColors.Error;
                return true;
            }

            return false;
        }

        private static bool IsTickMarkerCellText(string? cellText)
        {
            return string.Equals(cellText, "✓", StringComparison.Ordinal)
                || string.Equals(cellText, "✓", StringComparison.Ordinal);
        }

        private static bool IsErrorMarkerCellText(string? cellText)
        {
            // Ignores case, so a lowercase "x" typed into the cell also counts as an error marker.
            return string.Equals(cellText, "X", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Writes the marker with cell coloring forced on and applies the status formatting. It
        /// then either updates the existing highlight in place, when reprocessing, or adds a new
        /// linked highlight and auto-moves, for a new snip.
        /// </summary>
        private void CompleteStatusSnip(
            DocumentEntry document,
            Excel.Range targetCell,
            Rectangle rect,
            int page,
            string? filePath,
            string snipKey,
            string markerText,
            Color markerColor,
            HighlightEntry? existingHighlight = null)
        {
            if (document == null || targetCell == null)
            {
                return;
            }

            // A stored endpoint that is not a status key is replaced by the key that matches the
            // marker text, so the highlight is recognised by its endpoint next time.
            string normalizedSnipKey = IsStatusSnipKey(snipKey)
                ? snipKey
                : IsTickMarkerCellText(markerText)
                    ? SnipTickKey
                    : SnipErrorKey;

            _host.ExcelService.WriteOcrResult(targetCell, markerText, rect, markerColor, page, filePath, applyCellColor: true, formulaOverride: null);
            FormatStatusSnipCell(targetCell, markerColor);

            if (existingHighlight != null)
            {
                existingHighlight.Page = page;
                existingHighlight.Rect = rect;
                existingHighlight.Color = markerColor;
                existingHighlight.SnipEndpoint = normalizedSnipKey;
                existingHighlight.IsSumSnip = false;
            }
            else
            {
                AddHighlightForCellToDocument(document, targetCell, rect, page, _host.ExcelService, markerColor, normalizedSnipKey, false);
                // Only new status snips auto-move; reprocessing an existing one leaves the
                // selection where it is.
                ApplyPostSnipAutoMove(targetCell);
            }

            _host.InvalidateInteractionSurfaces();
        }

        /// <summary>
        /// Keeps the highlight's current rectangle, already moved by the gesture, and passes the
        /// highlight itself so CompleteStatusSnip edits it instead of adding another.
        /// </summary>
        private void ReprocessStatusSnipHighlight(
            HighlightEntry highlight,
            Excel.Range? cell,
            string markerText,
            Color markerColor,
            int page,
            string? filePath)
        {
            if (highlight == null || cell == null)
            {
                return;
            }

            CompleteStatusSnip(
                _host.CurrentDocument!,
                cell,
                highlight.Rect,
                page,
                filePath,
                highlight.SnipEndpoint,
                markerText,
                markerColor,
                highlight);
        }

        /// <summary>
        /// Entry point for snips requested by a tool caller with an explicit type and target cell.
        /// Overwrite prompts are suppressed for the whole call, and the counter is decremented in
        /// finally, never going below zero.
        /// </summary>
        internal async Task<bool> CompleteToolHostSnipAsync(
            string snipType,
            DocumentEntry document,
            Rectangle realRect,
            int selectionPage,
            Excel.Range? targetCell,
            string? noteText = null,
            string? snipId = null,
            CancellationToken cancellationToken = default)
        {
            if (document == null)
            {
                return false;
            }

            _suppressOverwritePromptDepth++;
            try
            {
                // ConfigureAwait(true) resumes on the captured UI context, which the Excel and
                // WinForms calls after each await rely on.
                return await CompleteToolHostSnipCoreAsync(
                    snipType,
                    document,
                    realRect,
                    selectionPage,
                    targetCell,
                    noteText,
                    snipId,
                    cancellationToken).ConfigureAwait(true);
            }
            finally
            {
                _suppressOverwritePromptDepth = Math.Max(0, _suppressOverwritePromptDepth - 1);
            }
        }

        /// <summary>
        /// "omit" and "remove" delete a highlight; "redact" and "note" create local highlights.
        /// Every other type needs a target cell and maps to an endpoint and a color, with unknown
        /// types handled as plain text OCR. The type is trimmed and lowercased, and null counts as
        /// "text".
        /// </summary>
        private async Task<bool> CompleteToolHostSnipCoreAsync(
            string snipType,
            DocumentEntry document,
            Rectangle realRect,
            int selectionPage,
            Excel.Range? targetCell,
            string? noteText,
            string? snipId,
            CancellationToken cancellationToken)
        {
            string normalizedType = (snipType ?? "text").Trim().ToLowerInvariant();
            int page = Math.Max(1, selectionPage);
            // Never null: it falls back to the display name and then to an empty string.
            string? filePath = document.OriginalPath ?? document.DisplayName ?? string.Empty;

            if (normalizedType is "omit" or "remove")
            {
                HighlightEntry? existingHighlight = null;
                if (!string.IsNullOrWhiteSpace(snipId))
                {
                    // An explicit snip id wins; it is compared trimmed and without regard to case.
                    existingHighlight = document.Highlights.FirstOrDefault(h =>
                        h != null && string.Equals(h.SnipId, snipId!.Trim(), StringComparison.OrdinalIgnoreCase));
                }
                if (existingHighlight == null)
                {
                    // Otherwise the rectangle's center is used. Example: realRect (100, 200, 40,
                    // 20) gives the point (120, 210), and the topmost non-search highlight on that
                    // page containing the point or overlapping the rectangle is removed.
                    var anchorPoint = new Point(realRect.X + Math.Max(0, realRect.Width / 2), realRect.Y + Math.Max(0, realRect.Height / 2));
                    for (var i = document.Highlights.Count - 1; i >= 0; i--)
                    {
                        var h = document.Highlights[i];
                        if (h == null || h.Page != page || h.IsTableCellReferenceOverlay || ImageViewerSearchController.IsSearchHighlightColor(h.Color))
                        {
                            continue;
                        }

                        if (h.Rect.Contains(anchorPoint) || h.Rect.IntersectsWith(realRect))
                        {
                            existingHighlight = h;
                            break;
                        }
                    }
                }

                return existingHighlight != null && TryRemoveSnipHighlight(document, existingHighlight);
            }

            if (normalizedType == "redact")
            {
                // The rendered page is only the fallback image; ApplyRedaction also tries
                // rendering before using it.
                Bitmap? image = _host.DocumentManager?.GetOrRenderPage(document, page);
                return ApplyRedaction(realRect, document, image, page);
            }

            if (normalizedType == "note")
            {
                Bitmap? image = _host.DocumentManager?.GetOrRenderPage(document, page);
                if (image == null)
                {
                    return false;
                }

                // Unlike interactive notes, the rectangle is only clamped, not grown to 32x24, and
                // the note is persisted at once instead of opening the inline editor.
                Rectangle clamped = realRect;
                clamped.Intersect(new Rectangle(Point.Empty, image.Size));
                if (clamped.Width <= 0 || clamped.Height <= 0)
                {
                    return false;
                }

                _host.GetPreferredNoteStyle(out Color textColor, out Color backgroundColor, out float fontSize);
                AddNoteHighlightToDocument(
                    document,
                    page,
                    clamped,
                    noteText ?? string.Empty,
                    textColor,
                    backgroundColor,
                    fontSize);
                _host.InvalidateInteractionSurfaces();
                _host.PersistViewerStateAfterLocalChange();
                return true;
            }

            if (targetCell == null)
            {
                return false;
            }

            string endpoint;
            Color? overrideSnipColor;
            // Cell coloring is always on for tool snips.
            bool applyOverrideColorToCell = true;
            bool isSumSnipMode = false;

            // Sum uses plain OCR in sum mode, table uses table detection, tick and error use their
            // status keys as the endpoint, and everything else is text OCR.
            switch (normalizedType)
            {
                case "sum":
                    endpoint = "/ocr";
                    overrideSnipColor = SnipColors.Sum;
                    isSumSnipMode = true;
                    break;
                case "table":
                    endpoint = "/detect_table";
                    overrideSnipColor = SnipColors.Table;
                    break;
                case "error":
                    endpoint = SnipErrorKey;
                    overrideSnipColor = SnipColors.Error;
                    break;
                case "tick":
                    endpoint = SnipTickKey;
                    overrideSnipColor = SnipColors.Tick;
                    break;
                default:
                    endpoint = "/ocr";
                    overrideSnipColor = SnipColors.Text;
                    break;
            }

            return await ApplyToolHostSnipAsync(
                targetCell,
                document,
                realRect,
                page,
                filePath,
                endpoint,
                overrideSnipColor,
                applyOverrideColorToCell,
                isSumSnipMode,
                cancellationToken).ConfigureAwait(true);
        }

        /// <summary>
        /// Same order as the interactive pipeline, but tables skip the column dialog and go
        /// straight to the OCR service's table detection. The page is rendered by the document
        /// manager rather than taken from the screen, so a snip works on a page that is not shown.
        /// </summary>
        private async Task<bool> ApplyToolHostSnipAsync(
            Excel.Range targetCell,
            DocumentEntry document,
            Rectangle realRect,
            int selectionPage,
            string? selectionFilePath,
            string endpoint,
            Color? overrideSnipColor,
            bool applyOverrideColorToCell,
            bool isSumSnipMode,
            CancellationToken cancellationToken = default)
        {
            if (document == null || targetCell == null)
            {
                return false;
            }

            Bitmap? pageBitmap = _host.DocumentManager?.GetOrRenderPage(document, Math.Max(1, selectionPage));
            if (pageBitmap == null)
            {
                return false;
            }

            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // The check uses the endpoint, which for tick and error is the status key itself.
                if (TryGetStatusSnipMarker(endpoint, overrideSnipColor, out var statusMarkerText, out var statusMarkerColor))
                {
                    CompleteStatusSnip(
                        document,
                        targetCell,
                        realRect,
                        selectionPage,
                        selectionFilePath,
                        endpoint,
                        statusMarkerText,
                        statusMarkerColor);
                    return true;
                }

                // There is no overwrite prompt on this branch, and the fallback does not show a
                // "Table overwrite cancelled." failure from the service.
                if (IsTableEndpoint(endpoint))
                {
                    return await RunTableSnipOcrFallbackAsync(
                        targetCell,
                        realRect,
                        endpoint,
                        overrideSnipColor,
                        applyOverrideColorToCell,
                        isSumSnipMode,
                        document,
                        pageBitmap,
                        selectionPage,
                        selectionFilePath,
                        cancellationToken);
                }

                // Status snips returned above without this prompt.
                if (ShouldPromptForOverwrite && !_host.ExcelService.ConfirmOverwriteIfNeeded(targetCell, "CysaFen snip result"))
                {
                    return false;
                }

                await TryEnsureLayoutTextReadyForSnipAsync(document, endpoint, selectionPage);
                // With an empty preferred color, the override or the cell's color decides, as in
                // the interactive path.
                if (await TryHandleLayoutTextSnipAsync(
                        targetCell,
                        realRect,
                        endpoint,
                        overrideSnipColor,
                        applyOverrideColorToCell,
                        isSumSnipMode,
                        null,
                        document,
                        selectionPage,
                        selectionFilePath,
                        pageBitmap,
                        cancellationToken))
                {
                    return true;
                }

                TrySelectCell(targetCell);

                OcrResult result = await _host.OcrService.HandleOcrAndExcelFlowAsync(
                    pageBitmap,
                    realRect,
                    endpoint,
                    selectionPage,
                    selectionFilePath,
                    overrideSnipColor,
                    applyOverrideColorToCell,
                    isSumSnipMode,
                    document,
                    cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                if (!result.Success)
                {
                    MessageBox.Show(result.ErrorMessage ?? "OCR operation failed.");
                    return false;
                }

                if (result.TargetCell != null)
                {
                    AddHighlightForCellToDocument(document, result.TargetCell, realRect, selectionPage, _host.ExcelService, result.CellColor, endpoint, isSumSnipMode);
                    ApplyPostSnipAutoMove(result.TargetCell);
                }
                else
                {
                    AddFreeHighlightToDocument(document, selectionPage, realRect, result.CellColor);
                }

                _host.InvalidateInteractionSurfaces();
                return true;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            catch (Exception ex)
            {
                MessageBox.Show("OCR Error: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Sends the page image and rectangle to the OCR service with a table endpoint. On success
        /// it adds an anchor highlight for the start cell, records the table's footprint on it,
        /// adds an overlay for each non-empty cell of the written area, and adds another anchor
        /// only if none with the same sheet and address overlaps the table.
        /// </summary>
        private async Task<bool> RunTableSnipOcrFallbackAsync(
            Excel.Range targetCell,
            Rectangle realRect,
            string endpoint,
            Color? overrideSnipColor,
            bool applyOverrideColorToCell,
            bool isSumSnipMode,
            DocumentEntry document,
            Bitmap sourceImage,
            int selectionPage,
            string? selectionFilePath,
            CancellationToken cancellationToken = default)
        {
            TrySelectCell(targetCell);

            OcrResult result = await _host.OcrService.HandleOcrAndExcelFlowAsync(
                sourceImage,
                realRect,
                endpoint,
                selectionPage,
                selectionFilePath,
                overrideSnipColor,
                applyOverrideColorToCell,
                isSumSnipMode,
                document,
                cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            if (!result.Success)
            {
                // This exact message is treated as the user declining the overwrite and is not
                // shown.
                if (!string.Equals(result.ErrorMessage, "Table overwrite cancelled.", StringComparison.Ordinal))
                {
                    MessageBox.Show(result.ErrorMessage ?? "Table extraction failed.");
                }

                return false;
            }

            if (result.TargetCell != null)
            {
                var highlight = AddHighlightForCellToDocument(document, result.TargetCell, realRect, selectionPage, _host.ExcelService, result.CellColor, endpoint, isSumSnipMode);
                TryAssignLinkedTableFootprintFromJson(highlight, result.TableResult);
                TryAddPerEntryTableHighlights(
                    document,
                    result.TargetCell,
                    result.TableResult,
                    realRect,
                    selectionPage,
                    selectionFilePath,
                    result.CellColor,
                    applyCellColor: applyOverrideColorToCell,
                    endpoint,
                    isSumSnipMode,
                    includeStartCellHighlight: false,
                    normalizedColumnBoundaries: null,
                    normalizedColumnSeparators: null);
                EnsureTableAnchorHighlightPresent(
                    document,
                    result.TargetCell,
                    realRect,
                    selectionPage,
                    selectionFilePath,
                    result.CellColor,
                    endpoint,
                    isSumSnipMode,
                    result.TableResult);
                ApplyPostSnipAutoMove(result.TargetCell);
                _host.InvalidateInteractionSurfaces();
                return true;
            }

            // Success without a target cell counts as failure here, whereas text snips keep a free
            // highlight in that case.
            return false;
        }

        /// <summary>
        /// Crops the selection, lets the user place column lines, and extracts the text locally. It
        /// then confirms overwrite of the whole table area, writes the table, adds highlights and
        /// auto-moves. It returns false without writing when the crop is empty, the dialog is
        /// cancelled, or the overwrite is declined.
        /// </summary>
        private async Task<bool> HandleTableSnipWithPopupAsync(
            Excel.Range targetCell,
            Rectangle realRect,
            string endpoint,
            Color? overrideSnipColor,
            bool applyOverrideColorToCell,
            bool isSumSnipMode,
            DocumentEntry document,
            Bitmap sourceImage,
            int selectionPage,
            string? selectionFilePath,
            CancellationToken cancellationToken)
        {
            // The using declaration disposes the crop on every exit path, including exceptions
            // from the dialog.
            using var snipBitmap = CropSelectionBitmap(sourceImage, realRect);
            if (snipBitmap == null)
            {
                return false;
            }

            ManualTableAdjustment? adjustment = await AdjustAndExtractTableAsync(
                snipBitmap,
                document,
                selectionPage,
                realRect,
                null,
                cancellationToken);
            if (adjustment == null)
            {
                return false;
            }

            cancellationToken.ThrowIfCancellationRequested();

            // Color: the override, else the color the Excel service picks for the target cell.
            var c = overrideSnipColor ?? _host.ExcelService.GetColorForCell(targetCell);
            if (ShouldPromptForOverwrite && !_host.ExcelService.ConfirmTableOverwriteIfNeeded(
                    targetCell,
                    adjustment.Table,
                    "CysaFen table snip result"))
            {
                return false;
            }

            // The extendClearPriorRows and extendClearPriorColumns arguments are 0 for a new
            // table; the reprocess path passes the previous footprint instead.
            if (!_host.ExcelService.WriteTableData(targetCell, adjustment.Table, realRect, c, selectionPage, selectionFilePath, endpoint, adjustment.StraightBoundaries, extendClearPriorRows: 0, extendClearPriorColumns: 0, normalizedColumnSeparators: adjustment.Separators))
            {
                return false;
            }

            // The header color is applied only when cell coloring is on and the user marked the
            // first row as a header. The overlays below use the same condition.
            if (applyOverrideColorToCell && adjustment.FirstRowIsHeader)
            {
                _host.ExcelService.ApplyTableHeaderCellColor(targetCell, adjustment.Table, c);
            }

            // The anchor highlight covers the whole table rectangle and links to the start cell.
            var highlight = AddHighlightForCellToDocument(document, targetCell, realRect, selectionPage, _host.ExcelService, c, endpoint, isSumSnipMode);
            TryAssignLinkedTableFootprintFromJson(highlight, adjustment.Table);
            TryAddPerEntryTableHighlights(
                document,
                targetCell,
                adjustment.Table,
                realRect,
                selectionPage,
                selectionFilePath,
                c,
                applyCellColor: applyOverrideColorToCell && adjustment.FirstRowIsHeader,
                endpoint,
                isSumSnipMode,
                includeStartCellHighlight: false,
                normalizedColumnBoundaries: adjustment.StraightBoundaries,
                normalizedColumnSeparators: adjustment.Separators);
            EnsureTableAnchorHighlightPresent(
                document,
                targetCell,
                realRect,
                selectionPage,
                selectionFilePath,
                c,
                endpoint,
                isSumSnipMode,
                adjustment.Table);
            ApplyPostSnipAutoMove(targetCell);
            _host.InvalidateInteractionSurfaces();
            return true;
        }

        /// <summary>
        /// Shows the modal column dialog in a loop until extraction yields a table or the user
        /// cancels, which returns null. After an empty extraction the same dialog instance is shown
        /// again, so the user's column lines are kept.
        /// </summary>
        private async Task<ManualTableAdjustment?> AdjustAndExtractTableAsync(
            Bitmap snipBitmap,
            DocumentEntry document,
            int page,
            Rectangle selection,
            IReadOnlyList<TableColumnSeparator>? initialSeparators,
            CancellationToken cancellationToken)
        {
            using var popup = new TableSnipAdjustForm(snipBitmap, initialSeparators);
            popup.ApplyTheme(_host.UseDarkDialogs, _host.DialogBackColor);

            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Cleared before each showing, so the result checked below always comes from this
                // round.
                popup.DialogResult = DialogResult.None;
                if (popup.ShowDialog() != DialogResult.OK)
                {
                    return null;
                }

                IReadOnlyList<TableColumnSeparator> normalizedSeparators = popup.GetNormalizedColumnSeparators();
                // The separators are normalized to the crop, and the selection rectangle maps page
                // words into that same 0..1 space.
                JsonNode? tableResult = await TryBuildManualTableResultWithSnipFallbackAsync(
                    document, page, selection, null, snipBitmap, cancellationToken, normalizedSeparators);

                cancellationToken.ThrowIfCancellationRequested();

                if (tableResult != null)
                {
                    // The separators are cloned so later dialog edits or disposal cannot change
                    // the stored copy.
                    return new ManualTableAdjustment
                    {
                        Table = tableResult,
                        Separators = TableColumnSeparatorGeometry.Clone(normalizedSeparators),
                        StraightBoundaries = TableColumnSeparatorGeometry.ToStraightBoundaries(normalizedSeparators),
                        FirstRowIsHeader = popup.FirstRowIsHeader
                    };
                }

                MessageBox.Show(
                    "No readable text was found for this table. Your column lines have been kept. Adjust the lines and try again, or cancel to leave Excel unchanged.",
                    "Table Snip",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Returns a new bitmap that the caller must dispose, or null when the selection misses the
        /// image. The copy is pixel-for-pixel from the clamped source area, so its size equals the
        /// clamped selection.
        /// </summary>
        private static Bitmap? CropSelectionBitmap(Bitmap sourceImage, Rectangle selection)
        {
            if (sourceImage == null)
            {
                return null;
            }

            Rectangle clampedSelection = selection;
            clampedSelection.Intersect(new Rectangle(Point.Empty, sourceImage.Size));
            if (clampedSelection.Width <= 0 || clampedSelection.Height <= 0)
            {
                return null;
            }

            var cropped = new Bitmap(clampedSelection.Width, clampedSelection.Height);
            using var graphics = System.Drawing.Graphics.FromImage(cropped);
            graphics.DrawImage(
                sourceImage,
                new Rectangle(0, 0, cropped.Width, cropped.Height),
                clampedSelection,
                GraphicsUnit.Pixel);
            return cropped;
        }

        /// <summary>
        /// Builds the table from the document's text alone: character boxes first, then embedded
        /// text elements, then stored OCR elements. Returns false when no words fall inside the
        /// selection.
        /// </summary>
        private bool TryBuildManualTableResult(
            DocumentEntry document,
            int page,
            Rectangle selection,
            IReadOnlyList<TableColumnSeparator>? normalizedSeparators,
            out JsonNode? tableResult)
        {
            tableResult = null;
            if (document == null || normalizedSeparators == null)
            {
                return false;
            }

            var words = BuildManualWordsFromCharacters(document, page, selection);
            if (words.Count == 0)
            {
                words = BuildManualWordsFromPageTextElements(document, page, selection);
            }

            if (words.Count == 0)
            {
                return false;
            }

            tableResult = BuildManualTableFromWords(words, normalizedSeparators, selection);
            return tableResult != null;
        }

        /// <summary>
        /// Validates and orders the column separators, tries the document's text, and only then
        /// runs OCR on the cropped snip. OCR coordinates are relative to the crop, so that table is
        /// built against a rectangle at the origin with the crop's size. Cancellation is rethrown;
        /// other failures return null, and the temporary image is deleted in every case.
        /// </summary>
        private async Task<JsonNode?> TryBuildManualTableResultWithSnipFallbackAsync(
            DocumentEntry document,
            int page,
            Rectangle selection,
            IReadOnlyList<float>? normalizedBoundaries,
            Bitmap? snipBitmap,
            CancellationToken cancellationToken,
            IReadOnlyList<TableColumnSeparator>? normalizedColumnSeparators = null)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (normalizedColumnSeparators == null && normalizedBoundaries == null)
            {
                return null;
            }

            // Explicit separators win over plain boundaries; a set that fails validation gives
            // null.
            if (!TableColumnSeparatorGeometry.TryValidateAndOrder(
                    normalizedColumnSeparators ?? TableColumnSeparatorGeometry.FromBoundaries(normalizedBoundaries),
                    out List<TableColumnSeparator>? orderedSeparators,
                    out _))
            {
                return null;
            }

            if (TryBuildManualTableResult(document, page, selection, orderedSeparators, out var manualResult))
            {
                return manualResult;
            }

            if (snipBitmap == null)
            {
                return null;
            }

            string? tempFile = null;
            try
            {
                // A new GUID per call keeps concurrent snips from sharing a file.
                tempFile = Path.Combine(Path.GetTempPath(), $"manual_table_{Guid.NewGuid():N}.png");
                snipBitmap.Save(tempFile);
                cancellationToken.ThrowIfCancellationRequested();
                var ocrNode = await _host.OcrService.InitializeImageAsync(tempFile);
                cancellationToken.ThrowIfCancellationRequested();
                var wordsFromOcr = BuildManualWordsFromOcrNode(ocrNode);
                if (wordsFromOcr.Count == 0)
                {
                    return null;
                }

                return BuildManualTableFromWords(
                    wordsFromOcr,
                    orderedSeparators,
                    new Rectangle(Point.Empty, snipBitmap.Size));
            }
            catch (OperationCanceledException)
            {
                // Rethrown so callers can stop their dialog loop; every other failure becomes
                // null.
                throw;
            }
            catch
            {
                return null;
            }
            finally
            {
                try
                {
                    if (!string.IsNullOrWhiteSpace(tempFile) && File.Exists(tempFile))
                    {
                        File.Delete(tempFile);
                    }
                }
                catch
                {
                }
            }
        }

        private static List<ManualWord> BuildManualWordsFromPageTextElements(
            DocumentEntry document,
            int page,
            Rectangle selection)
        {
            if (document == null)
            {
                return new List<ManualWord>();
            }

            // Embedded PDF text comes first; OCR elements are used only when it yields no words.
            var embedded = BuildManualWordsFromTextElements(document.GetEmbeddedTextData(page)?.TextElements, selection);
            if (embedded.Count > 0)
            {
                return embedded;
            }

            return BuildManualWordsFromTextElements(document.GetOcrData(page)?.TextElements, selection);
        }

        /// <summary>
        /// A word belongs to the selection when its box center lies inside, edges included. Width
        /// and height are floored at 1, so a zero-size box still adds a usable height to the
        /// row-tolerance median.
        /// </summary>
        private static List<ManualWord> BuildManualWordsFromTextElements(IReadOnlyList<TextElement>? elements, Rectangle selection)
        {
            if (elements == null || elements.Count == 0)
            {
                return new List<ManualWord>();
            }

            return elements
                .Where(e => e?.Bbox != null && !string.IsNullOrWhiteSpace(e.Text))
                .Select(e =>
                {
                    var bounds = e.Bbox!.GetBounds();
                    float minX = bounds.minX;
                    float maxX = bounds.maxX;
                    float minY = bounds.minY;
                    float maxY = bounds.maxY;
                    float cx = (minX + maxX) / 2f;
                    float cy = (minY + maxY) / 2f;
                    return new ManualWord
                    {
                        Text = e.Text!.Trim(),
                        MinX = minX,
                        MaxX = maxX,
                        MinY = minY,
                        MaxY = maxY,
                        Cx = cx,
                        Cy = cy,
                        Width = Math.Max(1f, maxX - minX),
                        Height = Math.Max(1f, maxY - minY)
                    };
                })
                .Where(x => x.Cx >= selection.Left && x.Cx <= selection.Right && x.Cy >= selection.Top && x.Cy <= selection.Bottom)
                .ToList();
        }

        /// <summary>
        /// Reads "elements", or else "text_elements", from the OCR JSON. Entries without text or
        /// without a usable four-corner bbox are skipped.
        /// </summary>
        private static List<ManualWord> BuildManualWordsFromOcrNode(JsonNode? node)
        {
            var result = new List<ManualWord>();
            var root = node as JsonObject;
            var elements = root?["elements"] as JsonArray
                          ?? root?["text_elements"] as JsonArray;
            if (elements == null || elements.Count == 0)
            {
                return result;
            }

            foreach (var item in elements)
            {
                var obj = item as JsonObject;
                if (obj == null)
                {
                    continue;
                }

                var text = (obj["text"]?.ToString() ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(text))
                {
                    continue;
                }

                if (!TryGetBoundsFromBbox(obj["bbox"] as JsonObject, out float minX, out float maxX, out float minY, out float maxY))
                {
                    continue;
                }

                result.Add(new ManualWord
                {
                    Text = text,
                    MinX = minX,
                    MaxX = maxX,
                    MinY = minY,
                    MaxY = maxY,
                    Cx = (minX + maxX) / 2f,
                    Cy = (minY + maxY) / 2f,
                    Width = Math.Max(1f, maxX - minX),
                    Height = Math.Max(1f, maxY - minY)
                });
            }

            return result;
        }

        /// <summary>
        /// Takes the axis-aligned bounds of the four corner points, so a rotated box is fully
        /// enclosed. Example: x1..x4 = 10, 50, 52, 12 gives minX 10 and maxX 52. A box with zero
        /// width or height is rejected.
        /// </summary>
        private static bool TryGetBoundsFromBbox(JsonObject? bbox, out float minX, out float maxX, out float minY, out float maxY)
        {
            minX = maxX = minY = maxY = 0f;
            if (bbox == null)
            {
                return false;
            }

            if (!TryGetFloat(bbox["x1"], out float x1) ||
                !TryGetFloat(bbox["x2"], out float x2) ||
                !TryGetFloat(bbox["x3"], out float x3) ||
                !TryGetFloat(bbox["x4"], out float x4) ||
                !TryGetFloat(bbox["y1"], out float y1) ||
                !TryGetFloat(bbox["y2"], out float y2) ||
                !TryGetFloat(bbox["y3"], out float y3) ||
                !TryGetFloat(bbox["y4"], out float y4))
            {
                return false;
            }

            minX = Math.Min(Math.Min(x1, x2), Math.Min(x3, x4));
            maxX = Math.Max(Math.Max(x1, x2), Math.Max(x3, x4));
            minY = Math.Min(Math.Min(y1, y2), Math.Min(y3, y4));
            maxY = Math.Max(Math.Max(y1, y2), Math.Max(y3, y4));
            return maxX > minX && maxY > minY;
        }

        private static bool TryGetFloat(JsonNode? node, out float value)
        {
            value = 0f;
            if (node == null)
            {
                return false;
            }

            // Invariant culture, so "12.5" parses the same whatever the user's decimal separator.
            return float.TryParse(node.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Groups words into rows by vertical center, then puts each word in a column by where its
        /// center falls among the separators in selection-normalized space. The result copies the
        /// table-detection JSON shape with synthetic Col1..ColN headers.
        /// </summary>
        private static JsonNode? BuildManualTableFromWords(
            List<ManualWord>? words,
            IReadOnlyList<TableColumnSeparator>? normalizedSeparators,
            Rectangle selection)
        {
            if (words == null || words.Count == 0 || normalizedSeparators == null)
            {
                return null;
            }

            float medianHeight = Median(words.Select(w => w.Height).ToList());
            // Row tolerance is 70% of the median word height, with a floor of 8. Example: a median
            // height of 20 gives 14, so a word whose center lies within 14 of the row's running
            // mean joins that row.
            float rowTolerance = Math.Max(8f, medianHeight * 0.7f);

            // Sorted top to bottom, then left to right, so each row is built in a single pass.
            var orderedWords = words
                .OrderBy(w => w.Cy)
                .ThenBy(w => w.Cx)
                .ToList();

            var rows = new List<List<ManualWord>>();
            List<ManualWord>? currentRow = null;
            float currentCenter = 0f;
            foreach (var word in orderedWords)
            {
                if (currentRow == null || currentRow.Count == 0)
                {
                    currentRow = new List<ManualWord> { word };
                    rows.Add(currentRow);
                    currentCenter = word.Cy;
                    continue;
                }

                if (Math.Abs(word.Cy - currentCenter) <= rowTolerance)
                {
                    currentRow.Add(word);
                    // Running mean of the row's centers. Example: centers 100 and 104 give 102; a
                    // third at 110 (within 14) gives (102 * 2 + 110) / 3, about 104.67.
                    currentCenter = ((currentCenter * (currentRow.Count - 1)) + word.Cy) / currentRow.Count;
                    continue;
                }

                currentRow = new List<ManualWord> { word };
                rows.Add(currentRow);
                currentCenter = word.Cy;
            }

            if (rows.Count == 0)
            {
                return null;
            }

            // The column count is the separator count plus one, so no separators means one column.
            int columnCount = normalizedSeparators.Count + 1;
            if (columnCount <= 0)
            {
                return null;
            }

            var headers = Enumerable.Range(1, columnCount).Select(i => $"Col{i}").ToList();

            var dataRows = new JsonArray();
            float selectionWidth = Math.Max(1f, selection.Width);
            float selectionHeight = Math.Max(1f, selection.Height);
            foreach (var row in rows)
            {
                var buckets = new List<List<ManualWord>>();
                for (var i = 0; i < columnCount; i++)
                {
                    buckets.Add(new List<ManualWord>());
                }

                foreach (var word in row)
                {
                    // Both coordinates are normalized to 0..1 across the selection before the
                    // column lookup, which takes Y as well as X.
                    float normalizedX = (word.Cx - selection.Left) / selectionWidth;
                    float normalizedY = (word.Cy - selection.Top) / selectionHeight;
                    int col = TableColumnSeparatorGeometry.GetColumnIndex(normalizedSeparators, normalizedX, normalizedY);
                    // Words that map to no column are dropped.
                    if (col >= 0 && col < columnCount)
                    {
                        buckets[col].Add(word);
                    }
                }

                var rowObj = new JsonObject();
                for (var colIndex = 0; colIndex < columnCount; colIndex++)
                {
                    var align = JoinManualWordsForCellText(buckets[colIndex]);
                    rowObj[headers[colIndex]] = align ?? string.Empty;
                }

                dataRows.Add(rowObj);
            }

            // "rows" counts only data rows, and "synthetic_headers" tells TryGetTableShape not to
            // add a header row for Col1..ColN.
            var table = new JsonObject
            {
                ["rows"] = rows.Count,
                ["columns"] = columnCount,
                ["headers"] = new JsonArray(headers.Select(h => (JsonNode)h).ToArray()),
                ["data"] = dataRows,
                ["synthetic_headers"] = true
            };

            return new JsonObject
            {
                ["tables_found"] = 1,
                ["tables"] = new JsonArray(table)
            };
        }

        /// <summary>
        /// Ignores NaN and infinities, and empty input gives 0, in which case the callers' floor of
        /// 8 becomes the tolerance. Example: {3, 1, 4, 2} sorts to 1, 2, 3, 4 and gives (2 + 3) / 2
        /// = 2.5.
        /// </summary>
        private static float Median(List<float> values)
        {
            if (values == null || values.Count == 0)
            {
                return 0f;
            }

            var sorted = values.Where(v => !float.IsNaN(v) && !float.IsInfinity(v)).OrderBy(v => v).ToList();
            if (sorted.Count == 0)
            {
                return 0f;
            }

            int mid = sorted.Count / 2;
            if ((sorted.Count & 1) == 0)
            {
                return (sorted[mid - 1] + sorted[mid]) / 2f;
            }

            return sorted[mid];
        }

        /// <summary>
        /// Any endpoint containing "detect_table", ignoring case, counts as a table endpoint.
        /// </summary>
        private static bool IsTableEndpoint(string? endpoint)
        {
            return !string.IsNullOrWhiteSpace(endpoint)
                   && endpoint.IndexOf("detect_table", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Rebuilds words from per-character boxes. Characters centered inside the selection are
        /// grouped into rows, and each row is sorted left to right and split where a gap reaches a
        /// threshold derived from that row's widths and gaps. Characters that belong to one number
        /// are never split.
        /// </summary>
        private static List<ManualWord> BuildManualWordsFromCharacters(DocumentEntry document, int page, Rectangle selection)
        {
            var chars = document?.GetCharacters(page);
            if (chars == null || chars.Count == 0)
            {
                return new List<ManualWord>();
            }

            var samples = chars
                .Where(c => !char.IsControl(c.Char))
                .Select(c =>
                {
                    // Min and max put the box edges in order whichever way round they are stored.
                    var left = Math.Min(c.Box.Left, c.Box.Right);
                    var right = Math.Max(c.Box.Left, c.Box.Right);
                    var top = Math.Min(c.Box.Top, c.Box.Bottom);
                    var bottom = Math.Max(c.Box.Top, c.Box.Bottom);
                    var cx = (left + right) / 2f;
                    var cy = (top + bottom) / 2f;
                    return new CharacterSample
                    {
                        Character = c.Char,
                        Left = left,
                        Right = right,
                        Top = top,
                        Bottom = bottom,
                        Cx = cx,
                        Cy = cy
                    };
                })
                .Where(ch => ch.Cx >= selection.Left && ch.Cx <= selection.Right && ch.Cy >= selection.Top && ch.Cy <= selection.Bottom)
                .OrderBy(ch => ch.Cy)
                .ThenBy(ch => ch.Cx)
                .ToList();

            if (samples.Count == 0)
            {
                return new List<ManualWord>();
            }

            float medianHeight = Median(samples.Select(c => c.Bottom - c.Top).ToList());
            float rowTolerance = Math.Max(8f, medianHeight * 0.7f);

            var rows = new List<List<CharacterSample>>();
            foreach (var ch in samples)
            {
                if (rows.Count == 0)
                {
                    rows.Add(new List<CharacterSample> { ch });
                    continue;
                }

                int rowIndex = -1;
                // Unlike BuildManualTableFromWords, each character is tested against every
                // existing row's current average center, and the first match wins, so a character
                // can join an earlier row.
                for (var i = 0; i < rows.Count; i++)
                {
                    var center = rows[i].Average(x => x.Cy);
                    if (Math.Abs(ch.Cy - center) <= rowTolerance)
                    {
                        rowIndex = i;
                        break;
                    }
                }

                if (rowIndex < 0)
                {
                    rows.Add(new List<CharacterSample> { ch });
                }
                else
                {
                    rows[rowIndex].Add(ch);
                }
            }

            var words = new List<ManualWord>();
            foreach (var rowChars in rows)
            {
                var ordered = rowChars.OrderBy(c => c.Left).ToList();
                if (ordered.Count == 0)
                {
                    continue;
                }

                var gaps = new List<float>();
                for (var i = 1; i < ordered.Count; i++)
                {
                    var gap = ordered[i].Left - ordered[i - 1].Right;
                    if (gap > 0)
                    {
                        gaps.Add(gap);
                    }
                }

                // The threshold is at least 90% of the mean character width (floor 2), raised to
                // 1.6 times the median positive gap or 80% of the 85th-percentile gap when larger.
                // Example: width 10 and gaps 1, 1, 1, 1, 12 give base 9, a median term of 1.6 and
                // a percentile term of 4.32, so 9; only the gap of 12 splits.
                var avgWidth = ordered.Average(c => Math.Max(1f, c.Right - c.Left));
                var threshold = Math.Max(2f, avgWidth * 0.9f);
                if (gaps.Count > 0)
                {
                    var gapMedian = Median(gaps);
                    var gapPercentile = Percentile(gaps, 0.85f);
                    threshold = Math.Max(threshold, Math.Max(gapMedian * 1.6f, gapPercentile * 0.8f));
                }

                var token = new List<CharacterSample> { ordered[0] };
                for (var i = 1; i < ordered.Count; i++)
                {
                    // Gaps are measured edge to edge; overlapping characters give negative gaps
                    // and never split.
                    bool startsNewToken = ordered[i].Left - ordered[i - 1].Right >= threshold;
                    // A gap above the threshold is ignored between characters of one number, so
                    // "(1,234.50)" stays a single token even with wide spacing.
                    if (startsNewToken && ShouldKeepCharactersInSameWord(ordered[i - 1].Character, ordered[i].Character))
                    {
                        startsNewToken = false;
                    }

                    if (startsNewToken)
                    {
                        AddWordFromToken(token, words);
                        token.Clear();
                    }

                    token.Add(ordered[i]);
                }

                // Flushes the last token of the row, which the loop never reaches.
                AddWordFromToken(token, words);
            }

            return words;
        }

        /// <summary>
        /// Joins a cell's words left to right with single spaces, then removes spaces inside
        /// numeric parentheses. Example: the words "(1" and "234)" give "(1 234)" and then
        /// "(1234)".
        /// </summary>
        private static string? JoinManualWordsForCellText(IReadOnlyList<ManualWord>? cellWords)
        {
            if (cellWords == null || cellWords.Count == 0)
            {
                return string.Empty;
            }

            var joined = string.Join(" ", cellWords.OrderBy(v => v.MinX).Select(v => v.Text?.Trim()).Where(t => !string.IsNullOrWhiteSpace(t)));
            return NormalizeParenthesizedNumberSpacing(joined);
        }

        private static string NormalizeParenthesizedNumberSpacing(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return text ?? string.Empty;
            }

            // Only parenthesized groups made of digits, spaces, separators, signs, currency
            // symbols and percent are squeezed; "(see note)" is left unchanged.
            return Regex.Replace(text, @"\(([^)]*)\)", match =>
            {
                var inner = match.Groups[1].Value;
                if (!Regex.IsMatch(inner, @"^[\d\s,\.\-+$€£¥%]+$"))
                {
                    return match.Value;
                }

                inner = Regex.Replace(inner, @"\s+", string.Empty);
                return $"({inner})";
            });
        }

        /// <summary>
        /// Keeps pairs that belong to one number together across a wide gap: digit and digit, "("
        /// before a digit or sign, a digit before ")", ",", "." or "%", a separator before a digit,
        /// and "-" before a digit or "(".
        /// </summary>
        private static bool ShouldKeepCharactersInSameWord(char previous, char current)
        {
            if (char.IsDigit(previous) && char.IsDigit(current))
            {
                return true;
            }

            if (previous == '(' && (char.IsDigit(current) || current == '-' || current == '+'))
            {
                return true;
            }

            if (char.IsDigit(previous) && (current == ')' || current == ',' || current == '.' || current == '%'))
            {
                return true;
            }

            if ((previous == ',' || previous == '.') && char.IsDigit(current))
            {
                return true;
            }

            if (previous == '-' && (char.IsDigit(current) || current == '('))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Whitespace-only tokens are dropped. The word box is the union of its characters' boxes,
        /// with width and height floored at 1.
        /// </summary>
        private static void AddWordFromToken(List<CharacterSample> token, List<ManualWord> output)
        {
            if (token == null || token.Count == 0 || output == null)
            {
                return;
            }

            var text = new string(token.Select(t => t.Character).ToArray()).Trim();
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            float minX = token.Min(t => t.Left);
            float maxX = token.Max(t => t.Right);
            float minY = token.Min(t => t.Top);
            float maxY = token.Max(t => t.Bottom);
            output.Add(new ManualWord
            {
                Text = text,
                MinX = minX,
                MaxX = maxX,
                MinY = minY,
                MaxY = maxY,
                Cx = (minX + maxX) / 2f,
                Cy = (minY + maxY) / 2f,
                Width = Math.Max(1f, maxX - minX),
                Height = Math.Max(1f, maxY - minY)
            });
        }

        /// <summary>
        /// Linear interpolation between the closest ranks, with p clamped to 0..1. Example: sorted
        /// 1, 1, 1, 1, 12 with p 0.85 gives position 3.4, so 1 + (12 - 1) * 0.4 = 5.4.
        /// </summary>
        private static float Percentile(List<float>? values, float p)
        {
            if (values == null || values.Count == 0)
            {
                return 0f;
            }

            var sorted = values.OrderBy(v => v).ToList();
            p = Math.Max(0f, Math.Min(1f, p));
            var position = p * (sorted.Count - 1);
            var left = (int)Math.Floor(position);
            var right = (int)Math.Ceiling(position);
            if (left == right)
            {
                return sorted[left];
            }

            var weight = position - left;
            return sorted[left] + ((sorted[right] - sorted[left]) * weight);
        }

        /// <summary>
        /// Writes text from the document's own text layer instead of running OCR. It returns false,
        /// so OCR runs instead, for status, force-OCR and table endpoints, when the page's word
        /// gaps are flagged unreliable, when no text is found, or when the text looks like words
        /// run together.
        /// </summary>
        private async Task<bool> TryHandleLayoutTextSnipAsync(
            Excel.Range targetCell,
            Rectangle selection,
            string endpoint,
            Color? overrideSnipColor,
            bool applyOverrideColorToCell,
            bool sumMode = false,
            Color? preferredHighlightColor = null,
            DocumentEntry? documentContext = null,
            int? pageContext = null,
            string? filePathContext = null,
            Bitmap? pageBitmap = null,
            CancellationToken cancellationToken = default)
        {
            if (!ShouldUseEmbeddedText(endpoint))
            {
                return false;
            }

            var swLayout = Stopwatch.StartNew();
            // Explicit context wins over the host's current state, so tool snips for a page that
            // is not shown use that page's text.
            DocumentEntry? doc = documentContext ?? _host.CurrentDocument;
            int currentPage = pageContext ?? _host.CurrentPage;
            string? currentFilePath = filePathContext ?? _host.CurrentFilePath;
            if (doc == null)
            {
                return false;
            }

            if (!doc.HasReliableWordGaps(currentPage))
            {
                return false;
            }

            var extractedText = await TryResolveLayoutTextAsync(
                doc,
                currentPage,
                selection,
                pageBitmap,
                cancellationToken).ConfigureAwait(true);

            if (!TryValidateLayoutTextForPage(doc, currentPage, extractedText))
            {
                return false;
            }

            cancellationToken.ThrowIfCancellationRequested();

            if (!TryApplySumModeToExtractedText(extractedText!, sumMode, out var finalText, out var formulaToSet))
            {
                return false;
            }

            // Color priority: the preferred highlight color, then the override, then the color the
            // Excel service assigns to the cell.
            Color color = preferredHighlightColor ?? overrideSnipColor ?? _host.ExcelService.GetColorForCell(targetCell);
            _host.ExcelService.WriteOcrResult(targetCell, finalText, selection, color, currentPage, currentFilePath, applyOverrideColorToCell, formulaToSet);
            // A new highlight is added for the cell, which also removes any older highlight for
            // the same cell in every open document.
            AddHighlightForCellToDocument(doc, targetCell, selection, currentPage, _host.ExcelService, color, endpoint, sumMode);
            ApplyPostSnipAutoMove(targetCell);
            _host.InvalidateInteractionSurfaces();
            CysaFenDebugLog.LogTiming(
                "Snip",
                "TryHandleLayoutTextSnip",
                swLayout.ElapsedMilliseconds,
                $"page={currentPage} endpoint={endpoint} chars={extractedText?.Length ?? 0}");
            return true;
        }

        /// <summary>
        /// Reprocess variant: re-extracts from the highlight's new rectangle, keeps the highlight's
        /// color, never recolors the cell, and updates the existing highlight instead of adding one
        /// or auto-moving.
        /// </summary>
        private async Task<bool> TryReprocessLayoutTextSnipAsync(
            HighlightEntry highlight,
            Excel.Range targetCell,
            string endpoint,
            bool sumMode,
            DocumentEntry? documentContext,
            int pageContext,
            string? filePathContext,
            Bitmap? pageBitmap,
            CancellationToken cancellationToken = default)
        {
            if (highlight == null || targetCell == null || !ShouldUseEmbeddedText(endpoint))
            {
                return false;
            }

            var doc = documentContext;
            var currentPage = pageContext;
            var currentFilePath = filePathContext;
            if (doc == null)
            {
                return false;
            }

            if (!doc.HasReliableWordGaps(currentPage))
            {
                return false;
            }

            var extractedText = await TryResolveLayoutTextAsync(
                doc,
                currentPage,
                highlight.Rect,
                pageBitmap,
                cancellationToken).ConfigureAwait(true);

            if (!TryValidateLayoutTextForPage(doc, currentPage, extractedText))
            {
                return false;
            }

            if (!TryApplySumModeToExtractedText(extractedText!, sumMode, out var finalText, out var formulaToSet))
            {
                return false;
            }

            var color = highlight.Color.IsEmpty ? _host.ExcelService.GetColorForCell(targetCell) : highlight.Color;
            _host.ExcelService.WriteOcrResult(targetCell, finalText, highlight.Rect, color, currentPage, currentFilePath, applyCellColor: false, formulaOverride: formulaToSet);
            highlight.Page = currentPage;
            highlight.Color = color;
            highlight.SnipEndpoint = endpoint;
            highlight.IsSumSnip = sumMode;
            _host.InvalidateInteractionSurfaces();
            return true;
        }

        /// <summary>
        /// Runs the single-column table builder over the selection and reads its column back as
        /// lines. When a page bitmap is given, the crop lets OCR serve as the fallback. With
        /// ConfigureAwait(false) the rest of this method may run off the UI thread; it only reads
        /// JSON and disposes the crop.
        /// </summary>
        private async Task<string?> TryResolveLayoutTextAsync(
            DocumentEntry document,
            int page,
            Rectangle selection,
            Bitmap? pageBitmap,
            CancellationToken cancellationToken)
        {
            Bitmap? cropped = null;
            try
            {
                if (pageBitmap != null)
                {
                    cropped = CropSelectionBitmap(pageBitmap, selection);
                }

                var manualTable = await TryBuildManualTableResultWithSnipFallbackAsync(
                    document,
                    page,
                    selection,
                    LayoutTextSingleColumnBoundaries,
                    cropped,
                    cancellationToken).ConfigureAwait(false);

                if (manualTable != null && TryExtractLayoutTextFromTableResult(manualTable, out var text))
                {
                    return text;
                }
            }
            finally
            {
                cropped?.Dispose();
            }

            return null;
        }

        /// <summary>
        /// Takes the first header's column from each row of the first table, or the row's first
        /// non-empty value when that column is blank, and joins the non-empty results with
        /// newlines. Example: rows {Col1: "Total"}, {Col1: ""} and {Col1: "1,200"} give "Total", a
        /// newline, then "1,200".
        /// </summary>
        private static bool TryExtractLayoutTextFromTableResult(JsonNode? tableResult, out string? text)
        {
            text = null;
            var tables = tableResult?["tables"]?.AsArray();
            if (tables == null || tables.Count == 0)
            {
                return false;
            }

            var table = tables[0]?.AsObject();
            var rows = table?["data"]?.AsArray();
            if (rows == null || rows.Count == 0)
            {
                return false;
            }

            var headers = table?["headers"]?.AsArray();
            var preferredHeader = headers != null && headers.Count > 0 ? (headers[0]?.ToString() ?? "Col1") : "Col1";
            var values = new List<string>();
            foreach (var row in rows)
            {
                var obj = row?.AsObject();
                if (obj == null)
                {
                    continue;
                }

                var cell = obj[preferredHeader]?.ToString()?.Trim() ?? string.Empty;
                if (string.IsNullOrEmpty(cell))
                {
                    foreach (var pair in obj)
                    {
                        cell = pair.Value?.ToString()?.Trim() ?? string.Empty;
                        if (!string.IsNullOrEmpty(cell))
                        {
                            break;
                        }
                    }
                }

                if (!string.IsNullOrEmpty(cell))
                {
                    values.Add(cell);
                }
            }

            if (values.Count == 0)
            {
                return false;
            }

            text = string.Join(Environment.NewLine, values).Trim();
            return !string.IsNullOrWhiteSpace(text);
        }

        /// <summary>
        /// Text containing no whitespace that the extractor judges to be missing spaces marks the
        /// page's word gaps unreliable. Later snips on that page then skip the layout path at the
        /// HasReliableWordGaps check.
        /// </summary>
        private static bool TryValidateLayoutTextForPage(DocumentEntry doc, int page, string? text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            bool hasWhitespace = text.Any(char.IsWhiteSpace);
            if (!hasWhitespace && EmbeddedTextExtractor.LooksLikeMissingSpaces(text))
            {
                doc?.MarkPageWordGapsReliable(page, reliable: false);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Outside sum mode the text passes through unchanged. In sum mode, a sum formula built
        /// from the text becomes both the cell text and the formula; when no formula can be built,
        /// a placeholder is written with no formula. It always returns true.
        /// </summary>
        private static bool TryApplySumModeToExtractedText(string extractedText, bool sumMode, out string? finalText, out string? formulaToSet)
        {
            finalText = extractedText;
            formulaToSet = null;

            if (!sumMode)
            {
                return true;
            }

            if (Utils.TryBuildSumFormula(extractedText, out var sumFormula))
            {
                formulaToSet = sumFormula;
                finalText = sumFormula;
            }
            else
            {
                finalText = "[No numbers detected]";
            }

            return true;
        }

        /// <summary>
        /// Unlinked highlight; without a color it uses a fixed default. EnsureSnipId gives it an
        /// id, so the tool path can target it by snipId.
        /// </summary>
        private static void AddFreeHighlightToDocument(DocumentEntry doc, int page, Rectangle rect, Color? color = null, bool isRedaction = false)
        {
            if (doc == null)
            {
                return;
            }

            var highlight = new HighlightEntry
            {
                Page = page,
                Rect = rect,
                Color = color ?? Color.FromArgb(33, 150, 243),
                IsRedaction = isRedaction
            };
            highlight.EnsureSnipId();
            doc.Highlights.Add(highlight);
        }

        /// <summary>
        /// A note highlight shown on the image with the given style; the text is trimmed, and null
        /// text stays null.
        /// </summary>
        private static HighlightEntry? AddNoteHighlightToDocument(
            DocumentEntry doc,
            int page,
            Rectangle rect,
            string text,
            Color noteTextColor,
            Color noteBgColor,
            float noteFontSize)
        {
            if (doc == null)
            {
                return null;
            }

            var noteHighlight = new HighlightEntry
            {
                Page = page,
                Rect = rect,
                Color = SnipColors.Note,
                Note = text?.Trim(),
                ShowNoteOnImage = true,
                NoteTextColor = noteTextColor,
                NoteBackgroundColor = noteBgColor,
                NoteFontSize = noteFontSize,
                IsNoteHighlight = true
            };

            doc.Highlights.Add(noteHighlight);
            return noteHighlight;
        }

        /// <summary>
        /// Records a highlight linked to the cell by workbook full name, sheet name and A1 address.
        /// Any existing highlight for the same cell in any open document is removed first, so each
        /// cell keeps one snip rectangle. When the cell already has link metadata, its snip id,
        /// anchor name and table data are copied so the highlight and the link stay paired.
        /// </summary>
        private HighlightEntry? AddHighlightForCellToDocument(DocumentEntry doc, Excel.Range? cell, Rectangle rect, int page, ExcelService excelService, Color? overrideColor = null, string? snipEndpoint = null, bool isSumSnip = false, bool isTableCellReferenceOverlay = false)
        {
            if (doc == null || excelService == null)
            {
                return null;
            }

            var color = overrideColor ?? excelService.GetColorForCell(cell);
            string? workbookPath = null;
            string? worksheetName = null;
            string? cellAddress = null;
            try
            {
                // Each address part is read in its own try, so one COM failure still lets the
                // other parts be read.
                workbookPath = ((Excel._Worksheet?)cell?.Worksheet)?.Parent as Excel.Workbook is { } wb ? ((Excel._Workbook?)wb)?.FullName : null;
            }
            catch { }
            try
            {
                worksheetName = ((Excel._Worksheet?)cell?.Worksheet)?.Name;
            }
            catch { }
            try
            {
                // Relative A1 address without the sheet name, such as "B4".
                cellAddress = cell?.get_Address(false, false,
                    Excel.XlReferenceStyle.xlA1,
                    Type.Missing, Type.Missing);
            }
            catch { }

            // Cross-document cleanup runs only when all three parts are known, so a partly
            // resolved cell never deletes highlights.
            if (!string.IsNullOrWhiteSpace(workbookPath) &&
                !string.IsNullOrWhiteSpace(worksheetName) &&
                !string.IsNullOrWhiteSpace(cellAddress))
            {
                RemoveHighlightsForCellAcrossDocuments(_host.DocumentManager, workbookPath, worksheetName, cellAddress);
            }

            var highlight = new HighlightEntry
            {
                Page = page,
                Rect = rect,
                Color = color,
                SnipEndpoint = snipEndpoint,
                IsSumSnip = isSumSnip,
                WorkbookPath = workbookPath,
                WorksheetName = worksheetName,
                CellAddress = cellAddress,
                IsRedaction = false,
                IsTableCellReferenceOverlay = isTableCellReferenceOverlay
            };

            highlight.EnsureSnipId();
            // EnsureSnipId runs first, and an existing link's id then replaces it.
            if (cell != null
                && CysaFenCellLinkService.Instance.TryGetByCell(cell, out CysaFenCellLink meta)
                && meta != null)
            {
                highlight.SnipId = meta.SnipId;
                highlight.AnchorName = meta.AnchorName;
                highlight.WorksheetCodeName = meta.WorksheetCodeName;
                ApplyLinkedTableMetadata(highlight, meta);
            }
            else if (highlight.HasLinkedCell)
            {
                // With no link yet, the anchor name is built from the freshly assigned snip id.
                highlight.AnchorName = CysaFenCellLinkService.BuildAnchorName(highlight.SnipId);
            }

            doc.Highlights.Add(highlight);
            return highlight;
        }

        /// <summary>
        /// Applies the per-document removal to every document the manager holds, not only the
        /// current one.
        /// </summary>
        private static void RemoveHighlightsForCellAcrossDocuments(
            DocumentManager? documentManager,
            string? workbookPath,
            string? worksheetName,
            string? cellAddress)
        {
            if (documentManager == null || documentManager.Count == 0)
            {
                return;
            }

            for (var i = 0; i < documentManager.Count; i++)
            {
                RemoveHighlightsForCellInDocument(documentManager.GetDocument(i), workbookPath, worksheetName, cellAddress);
            }
        }

        /// <summary>
        /// Matches the workbook path (after full-path normalization), sheet and address, all
        /// ignoring case, and walks backward so RemoveAt does not skip entries. Table-cell overlays
        /// for the same cell match too.
        /// </summary>
        private static void RemoveHighlightsForCellInDocument(
            DocumentEntry? doc,
            string? workbookPath,
            string? worksheetName,
            string? cellAddress)
        {
            if (doc?.Highlights == null || doc.Highlights.Count == 0)
            {
                return;
            }

            var wbKey = NormalizeWorkbookPath(workbookPath);
            var wsKey = worksheetName ?? string.Empty;
            var cellKey = cellAddress ?? string.Empty;

            for (var i = doc.Highlights.Count - 1; i >= 0; i--)
            {
                var highlight = doc.Highlights[i];
                if (highlight == null)
                {
                    continue;
                }

                if (!StringsEqual(NormalizeWorkbookPath(highlight.WorkbookPath), wbKey)
                    || !StringsEqual(highlight.WorksheetName, wsKey)
                    || !StringsEqual(highlight.CellAddress, cellKey))
                {
                    continue;
                }

                doc.Highlights.RemoveAt(i);
            }
        }

        /// <summary>
        /// GetFullPath normalizes relative segments and separators; a path it rejects falls back to
        /// the trimmed input.
        /// </summary>
        private static string NormalizeWorkbookPath(string? path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return string.Empty;
            }

            try
            {
                return Path.GetFullPath(path);
            }
            catch
            {
                return path.Trim();
            }
        }

        private static bool StringsEqual(string? a, string? b)
        {
            // Null and empty compare equal, so two highlights with no sheet name count as the same
            // sheet.
            return string.Equals(a ?? string.Empty, b ?? string.Empty, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A blank endpoint allows the text layer; status keys, force-OCR flags and table endpoints
        /// do not.
        /// </summary>
        private static bool ShouldUseEmbeddedText(string? endpoint)
        {
            if (string.IsNullOrWhiteSpace(endpoint))
            {
                return true;
            }

            if (IsStatusSnipKey(endpoint))
            {
                return false;
            }

            if (IsForceOcrEndpoint(endpoint))
            {
                return false;
            }

            return endpoint.IndexOf("detect_table", StringComparison.OrdinalIgnoreCase) < 0;
        }

        /// <summary>
        /// The flag is found anywhere in the endpoint string, as "force_ocr=1" or "force_ocr=true",
        /// ignoring case.
        /// </summary>
        private static bool IsForceOcrEndpoint(string? endpoint)
        {
            if (string.IsNullOrWhiteSpace(endpoint))
            {
                return false;
            }

            return endpoint.IndexOf("force_ocr=1", StringComparison.OrdinalIgnoreCase) >= 0
                || endpoint.IndexOf("force_ocr=true", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// For PDFs only, waits in stages for text to become available for the page: embedded text,
        /// then document initialization, then a three-page window starting at this page, each
        /// bounded by the wait constant. It never fails the snip; it only logs whether the text
        /// became ready.
        /// </summary>
        private async Task TryEnsureLayoutTextReadyForSnipAsync(DocumentEntry? document, string? endpoint, int pageIndex)
        {
            if (document?.IsPdf != true || !ShouldUseEmbeddedText(endpoint) || IsForceOcrEndpoint(endpoint))
            {
                return;
            }

            var dm = _host.DocumentManager;
            if (dm == null || string.IsNullOrWhiteSpace(document.OriginalPath) || pageIndex < 1)
            {
                return;
            }

            if (HasLayoutSnipTextDataForPage(document, pageIndex))
            {
                return;
            }

            var swWait = Stopwatch.StartNew();
            await dm.WaitForEmbeddedTextAsync(document, EmbeddedSnipInitializationWait).ConfigureAwait(true);
            if (HasLayoutSnipTextDataForPage(document, pageIndex))
            {
                CysaFenDebugLog.LogTiming("Snip", "EmbeddedSnip layout text ready", swWait.ElapsedMilliseconds, $"page={pageIndex} endpoint={endpoint}");
                return;
            }

            // Stored OCR elements are enough for the layout path, so the slower waits below are
            // skipped.
            var pageData = document.GetOcrData(pageIndex);
            if (pageData?.TextElements != null && pageData.TextElements.Count > 0)
            {
                return;
            }

            var initializationReady = await dm.WaitForExistingDocumentInitializationAsync(document.OriginalPath, EmbeddedSnipInitializationWait);
            var refreshedPageData = document.GetOcrData(pageIndex);
            if (refreshedPageData?.TextElements == null || refreshedPageData.TextElements.Count == 0)
            {
                // The page window index is zero-based, hence pageIndex - 1. The load is not
                // cancelled when the delay wins the race.
                var pageWindowTask = dm.EnsurePdfPageWindowLoadedAsync(document, pageIndex - 1, count: 3);
                var completed = await Task.WhenAny(pageWindowTask, Task.Delay(EmbeddedSnipInitializationWait));
                if (completed == pageWindowTask)
                {
                    try
                    {
                        // Awaited only to observe its exception, which is ignored.
                        await pageWindowTask;
                    }
                    catch
                    {
                    }
                }
            }

            CysaFenDebugLog.LogTiming(
                "Snip",
                HasLayoutSnipTextDataForPage(document, pageIndex) ? "EmbeddedSnip page text ready" : "EmbeddedSnip page text fallback",
                swWait.ElapsedMilliseconds,
                $"page={pageIndex} initReady={initializationReady} endpoint={endpoint}");
        }

        /// <summary>
        /// True when any of the three text sources for the page has content: character boxes,
        /// embedded text elements, or OCR elements.
        /// </summary>
        private static bool HasLayoutSnipTextDataForPage(DocumentEntry? document, int pageIndex)
        {
            if (document == null || pageIndex < 1)
            {
                return false;
            }

            var chars = document.GetCharacters(pageIndex);
            if (chars != null && chars.Count > 0)
            {
                return true;
            }

            var embeddedData = document.GetEmbeddedTextData(pageIndex);
            if (embeddedData?.TextElements != null && embeddedData.TextElements.Count > 0)
            {
                return true;
            }

            var ocrData = document.GetOcrData(pageIndex);
            return ocrData?.TextElements != null && ocrData.TextElements.Count > 0;
        }

        /// <summary>
        /// Recomputes from the original rectangle and the current pointer on every move, so the
        /// result never depends on earlier moves. Notes keep a 32x24 minimum and other highlights
        /// 4x4. A result of 2 pixels or less in either direction after clamping to the page is
        /// ignored, and the last good rectangle stays.
        /// </summary>
        private void UpdateResizing(Point mouseClientPoint, Control? eventSource)
        {
            if (_resizeTarget == null || _activeResizeHandle == ResizeHandle.None)
            {
                return;
            }

            var pageBitmap = _host.DocumentManager?.GetOrRenderPage(_host.CurrentDocument!, _resizeTarget.Page);
            if (pageBitmap == null)
            {
                return;
            }

            var mousePt = _host.MapClientToImageForPage(eventSource, mouseClientPoint, _resizeTarget.Page);

            Rectangle resized = ResizeRectangle(
                _resizeOriginalRect,
                mousePt,
                _activeResizeHandle,
                _resizeTarget.IsNoteHighlight ? 32 : 4,
                _resizeTarget.IsNoteHighlight ? 24 : 4);

            resized.Intersect(new Rectangle(Point.Empty, pageBitmap.Size));
            if (resized.Width <= 2 || resized.Height <= 2)
            {
                return;
            }

            _resizeWorkingRect = resized;
            _resizeTarget.Rect = _resizeWorkingRect;
            _host.InvalidateInteractionSurfaces();
        }

        /// <summary>
        /// Offsets the original rectangle by the pointer's movement since mouse-down, then slides
        /// it back inside the page. Example: a 100x50 rectangle at (920, 10) on a page 1000 wide,
        /// moved by +30, would reach 1050 on the right, so it ends at X 900.
        /// </summary>
        private void UpdateDragging(Point mouseClientPoint, Control? eventSource)
        {
            if (_dragTarget == null)
            {
                return;
            }

            var pageBitmap = _host.DocumentManager?.GetOrRenderPage(_host.CurrentDocument!, _dragTarget.Page);
            if (pageBitmap == null)
            {
                return;
            }

            var mousePt = _host.MapClientToImageForPage(eventSource, mouseClientPoint, _dragTarget.Page);
            var deltaX = mousePt.X - _dragStartImagePoint.X;
            var deltaY = mousePt.Y - _dragStartImagePoint.Y;

            Rectangle moved = _dragOriginalRect;
            moved.Offset(deltaX, deltaY);
            Rectangle imageBounds = new Rectangle(Point.Empty, pageBitmap.Size);
            if (moved.Left < imageBounds.Left)
            {
                moved.X = imageBounds.Left;
            }
            if (moved.Top < imageBounds.Top)
            {
                moved.Y = imageBounds.Top;
            }
            if (moved.Right > imageBounds.Right)
            {
                moved.X = imageBounds.Right - moved.Width;
            }
            if (moved.Bottom > imageBounds.Bottom)
            {
                moved.Y = imageBounds.Bottom - moved.Height;
            }

            _dragWorkingRect = moved;
            _dragTarget.Rect = _dragWorkingRect;
            _host.InvalidateInteractionSurfaces();
        }

        /// <summary>
        /// Clamps to the last valid pixel index in each direction; an empty image clamps to (0, 0).
        /// </summary>
        private static Point ClampPointToImageBounds(Point point, Size imageSize)
        {
            int maxX = Math.Max(0, imageSize.Width - 1);
            int maxY = Math.Max(0, imageSize.Height - 1);
            return new Point(
                Math.Max(0, Math.Min(maxX, point.X)),
                Math.Max(0, Math.Min(maxY, point.Y)));
        }

        /// <summary>
        /// Moves only the edges that the handle owns, then enforces the minimum by pushing the
        /// dragged edge back away from the fixed one. Example: the TopLeft handle of (100,
        /// 100)-(200, 150) dragged to (190, 90) with a minimum of 32 leaves width 10, so left
        /// becomes 200 - 32 = 168. Dragging past the opposite edge is caught the same way, since
        /// the width goes negative.
        /// </summary>
        private static Rectangle ResizeRectangle(Rectangle original, Point point, ResizeHandle handle, int minWidth, int minHeight)
        {
            int left = original.Left;
            int top = original.Top;
            int right = original.Right;
            int bottom = original.Bottom;

            switch (handle)
            {
                case ResizeHandle.TopLeft:
                    left = point.X;
                    top = point.Y;
                    break;
                case ResizeHandle.Top:
                    top = point.Y;
                    break;
                case ResizeHandle.TopRight:
                    right = point.X;
                    top = point.Y;
                    break;
                case ResizeHandle.Right:
                    right = point.X;
                    break;
                case ResizeHandle.BottomRight:
                    right = point.X;
                    bottom = point.Y;
                    break;
                case ResizeHandle.Bottom:
                    bottom = point.Y;
                    break;
                case ResizeHandle.BottomLeft:
                    left = point.X;
                    bottom = point.Y;
                    break;
                case ResizeHandle.Left:
                    left = point.X;
                    break;
            }

            if (right - left < minWidth)
            {
                if (handle == ResizeHandle.Left || handle == ResizeHandle.TopLeft || handle == ResizeHandle.BottomLeft)
                {
                    left = right - minWidth;
                }
                else
                {
                    right = left + minWidth;
                }
            }

            if (bottom - top < minHeight)
            {
                if (handle == ResizeHandle.Top || handle == ResizeHandle.TopLeft || handle == ResizeHandle.TopRight)
                {
                    top = bottom - minHeight;
                }
                else
                {
                    bottom = top + minHeight;
                }
            }

            return Rectangle.FromLTRB(left, top, right, bottom);
        }

        /// <summary>
        /// Each handle is a 16x16 square centered on a corner or an edge midpoint in display
        /// coordinates. Corners are tested first, so where squares overlap on a small highlight the
        /// corner wins. Example: display rectangle (50, 50, 100, 40) puts the top-middle handle at
        /// (92, 42, 16, 16).
        /// </summary>
        private ResizeHandle GetResizeHandleAtPoint(HighlightEntry highlight, Point clientPoint, Control? eventSource)
        {
            if (highlight == null || eventSource == null)
            {
                return ResizeHandle.None;
            }

            Rectangle displayRect = _host.GetHighlightDisplayRect(eventSource, highlight);
            if (displayRect.IsEmpty)
            {
                return ResizeHandle.None;
            }

            Rectangle topLeft = new(displayRect.Left - 8, displayRect.Top - 8, 16, 16);
            Rectangle topRight = new(displayRect.Right - 8, displayRect.Top - 8, 16, 16);
            Rectangle bottomLeft = new(displayRect.Left - 8, displayRect.Bottom - 8, 16, 16);
            Rectangle bottomRight = new(displayRect.Right - 8, displayRect.Bottom - 8, 16, 16);
            Rectangle topMid = new(displayRect.Left + displayRect.Width / 2 - 8, displayRect.Top - 8, 16, 16);
            Rectangle bottomMid = new(displayRect.Left + displayRect.Width / 2 - 8, displayRect.Bottom - 8, 16, 16);
            Rectangle leftMid = new(displayRect.Left - 8, displayRect.Top + displayRect.Height / 2 - 8, 16, 16);
            Rectangle rightMid = new(displayRect.Right - 8, displayRect.Top + displayRect.Height / 2 - 8, 16, 16);

            if (topLeft.Contains(clientPoint))
            {
                return ResizeHandle.TopLeft;
            }

            if (topRight.Contains(clientPoint))
            {
                return ResizeHandle.TopRight;
            }

            if (bottomLeft.Contains(clientPoint))
            {
                return ResizeHandle.BottomLeft;
            }

            if (bottomRight.Contains(clientPoint))
            {
                return ResizeHandle.BottomRight;
            }

            if (topMid.Contains(clientPoint))
            {
                return ResizeHandle.Top;
            }

            if (bottomMid.Contains(clientPoint))
            {
                return ResizeHandle.Bottom;
            }

            if (leftMid.Contains(clientPoint))
            {
                return ResizeHandle.Left;
            }

            if (rightMid.Contains(clientPoint))
            {
                return ResizeHandle.Right;
            }

            return ResizeHandle.None;
        }

        /// <summary>
        /// Opposite handles share a cursor, since they move along the same axis.
        /// </summary>
        private static Cursor GetCursorForHandle(ResizeHandle handle)
        {
            switch (handle)
            {
                case ResizeHandle.Top:
                case ResizeHandle.Bottom:
                    return Cursors.SizeNS;
                case ResizeHandle.Right:
                case ResizeHandle.Left:
                    return Cursors.SizeWE;
                case ResizeHandle.TopLeft:
                case ResizeHandle.BottomRight:
                    return Cursors.SizeNWSE;
                case ResizeHandle.TopRight:
                case ResizeHandle.BottomLeft:
                    return Cursors.SizeNESW;
                default:
                    return Cursors.Default;
            }
        }

        /// <summary>
        /// Extracts a moved or resized highlight into its linked cell again, in this order: status
        /// marker rewrite, table dialog, layout text, then OCR. On OCR failure or any exception the
        /// rectangle goes back to originalRect. After success, other highlights linked to the same
        /// cell are removed, so only this rectangle remains.
        /// </summary>
        private async Task ReprocessResizedHighlightAsync(HighlightEntry highlight, Rectangle originalRect)
        {
            var linkedCell = ResolveLinkedCell(highlight);
            var currentDocument = _host.CurrentDocument;
            var currentImage = _host.CurrentImage;
            var currentPage = _host.CurrentPage;
            var currentFilePath = _host.CurrentFilePath;
            // The highlight's stored endpoint wins; only without one does a cell comment that
            // looks like a table choose table detection.
            var endpoint = ResolveEndpointForHighlight(highlight, linkedCell);
            bool isTableEndpoint = IsTableEndpoint(endpoint);

            if (isTableEndpoint && linkedCell == null)
            {
                // A table reprocess without a resolvable linked cell writes at the active cell.
                linkedCell = Globals.ThisAddIn?.Application?.ActiveCell;
            }

            if (linkedCell == null && !isTableEndpoint)
            {
                return;
            }

            if (currentDocument == null || currentImage == null)
            {
                return;
            }

            try
            {
                // The OCR call below gets no cell argument, so the linked cell is selected first;
                // a failure to select is ignored.
                if (Globals.ThisAddIn?.Application != null && linkedCell != null)
                {
                    try
                    {
                        linkedCell.Select();
                    }
                    catch
                    {
                    }
                }

                bool isSumMode = highlight?.IsSumSnip == true;
                if (TryResolveStatusSnipMarker(highlight, linkedCell, out string statusMarkerText, out Color statusMarkerColor))
                {
                    ReprocessStatusSnipHighlight(
                        highlight!,
                        linkedCell,
                        statusMarkerText,
                        statusMarkerColor,
                        currentPage,
                        currentFilePath);
                    RemoveSiblingHighlightsForSameLinkedCell(currentDocument, highlight!);
                    return;
                }

                if (isTableEndpoint)
                {
                    if (linkedCell == null)
                    {
                        // With no active cell either, the table keeps its old rectangle.
                        highlight.Rect = originalRect;
                        _host.InvalidateInteractionSurfaces();
                        return;
                    }

                    await ReprocessResizedTableSnipWithPopupAsync(
                        highlight,
                        linkedCell,
                        endpoint,
                        currentDocument,
                        currentImage,
                        currentPage,
                        currentFilePath,
                        originalRect).ConfigureAwait(true);
                    return;
                }

                await TryEnsureLayoutTextReadyForSnipAsync(currentDocument, endpoint, currentPage);
                if (await TryReprocessLayoutTextSnipAsync(
                        highlight,
                        linkedCell,
                        endpoint,
                        isSumMode,
                        currentDocument,
                        currentPage,
                        currentFilePath,
                        currentImage))
                {
                    RemoveSiblingHighlightsForSameLinkedCell(currentDocument, highlight);
                    return;
                }

                // Uses the highlight's own color, leaves the cell color unchanged, and works on
                // the currently shown image and page.
                OcrResult? result = await _host.OcrService.HandleOcrAndExcelFlowAsync(
                    currentImage,
                    highlight.Rect,
                    endpoint,
                    currentPage,
                    currentFilePath,
                    highlight.Color,
                    applyCellColor: false,
                    isSumMode,
                    currentDocument);

                if (result == null || !result.Success)
                {
                    highlight.Rect = originalRect;
                    _host.InvalidateInteractionSurfaces();
                    return;
                }

                // On success the highlight takes the current page and the color the service
                // reports.
                highlight.Page = currentPage;
                highlight.Color = result.CellColor;
                highlight.SnipEndpoint = endpoint;
                highlight.IsSumSnip = isSumMode;

                RemoveSiblingHighlightsForSameLinkedCell(currentDocument, highlight);
            }
            catch
            {
                highlight.Rect = originalRect;
            }
            finally
            {
                _host.InvalidateInteractionSurfaces();
            }
        }

        /// <summary>
        /// Reopens the column dialog seeded with the table's stored separators, confirms overwrite
        /// against the old footprint, rewrites the table, and rebuilds the per-cell overlays. The
        /// undo snip opens only after confirmation, so cancelling before that point leaves no undo
        /// entry.
        /// </summary>
        private async Task ReprocessResizedTableSnipWithPopupAsync(
            HighlightEntry highlight,
            Excel.Range linkedCell,
            string endpoint,
            DocumentEntry? currentDocument,
            Bitmap? currentImage,
            int currentPage,
            string? currentFilePath,
            Rectangle originalRect)
        {
            if (highlight == null || linkedCell == null || currentDocument == null || currentImage == null)
            {
                return;
            }

            bool undoStarted = false;
            var completedSnip = false;
            try
            {
                using var snipBitmap = CropSelectionBitmap(currentImage, highlight.Rect);
                if (snipBitmap == null)
                {
                    highlight.Rect = originalRect;
                    return;
                }

                // Seeding the dialog with the stored separators lets the user adjust the previous
                // columns instead of starting over.
                var initialSeparators = GetStoredTableSeparators(highlight, linkedCell);
                ManualTableAdjustment? adjustment = await AdjustAndExtractTableAsync(
                    snipBitmap,
                    currentDocument,
                    currentPage,
                    highlight.Rect,
                    initialSeparators,
                    CancellationToken.None);

                if (adjustment == null)
                {
                    highlight.Rect = originalRect;
                    return;
                }

                var c = highlight.Color;
                // The previous row and column counts are passed, so the confirmation covers the
                // old table's footprint as well as the new one.
                if (ShouldPromptForOverwrite
                    && !_host.ExcelService.ConfirmTableOverwriteIfNeeded(
                        linkedCell,
                        adjustment.Table,
                        "CysaFen table snip result",
                        highlight.LinkedTableRowCount,
                        highlight.LinkedTableColumnCount))
                {
                    highlight.Rect = originalRect;
                    return;
                }

                CysaFenSnipUndoService.Instance.BeginSnip();
                undoStarted = true;

                // WriteTableData runs with the highlight temporarily back at its old rectangle and
                // receives the new one as an argument; the finally puts the new rectangle back
                // whether or not the write succeeds.
                var newRect = highlight.Rect;
                highlight.Rect = originalRect;
                try
                {
                    if (!_host.ExcelService.WriteTableData(linkedCell, adjustment.Table, newRect, c, currentPage, currentFilePath, endpoint, adjustment.StraightBoundaries, highlight.LinkedTableRowCount, highlight.LinkedTableColumnCount, adjustment.Separators, highlight.SnipId))
                    {
                        // A failed write returns with the new rectangle kept, and the undo snip
                        // closes as not completed.
                        return;
                    }
                }
                finally
                {
                    highlight.Rect = newRect;
                }

                // Linked highlights on this page and sheet that touch either the old or the new
                // area are removed before new overlays are added, so overlays from the previous
                // table shape disappear. The anchor itself is kept.
                RemoveIntersectingLinkedTableHighlights(
                    currentDocument,
                    highlight,
                    Rectangle.Union(originalRect, highlight.Rect));

                if (adjustment.FirstRowIsHeader)
                {
                    _host.ExcelService.ApplyTableHeaderCellColor(linkedCell, adjustment.Table, c);
                }

                TryAddPerEntryTableHighlights(
                    currentDocument,
                    linkedCell,
                    adjustment.Table,
                    highlight.Rect,
                    currentPage,
                    currentFilePath,
                    c,
                    applyCellColor: adjustment.FirstRowIsHeader,
                    endpoint,
                    isSumSnip: false,
                    includeStartCellHighlight: false,
                    normalizedColumnBoundaries: adjustment.StraightBoundaries,
                    normalizedColumnSeparators: adjustment.Separators);

                // Records the new footprint, so the next reprocess confirms and clears against
                // this table's size.
                TryAssignLinkedTableFootprintFromJson(highlight, adjustment.Table);
                highlight.Page = currentPage;
                highlight.Color = c;
                highlight.SnipEndpoint = endpoint;
                // The write may have created or updated the link, so the table metadata is copied
                // from it afterwards.
                if (CysaFenCellLinkService.Instance.TryGetByCell(linkedCell, out var linkAfterTable))
                {
                    ApplyLinkedTableMetadata(highlight, linkAfterTable);
                }

                RemoveSiblingHighlightsForSameLinkedCell(currentDocument, highlight);
                completedSnip = true;
            }
            catch
            {
                highlight.Rect = originalRect;
            }
            finally
            {
                if (undoStarted)
                {
                    CysaFenSnipUndoService.Instance.CompleteSnip(completedSnip);
                }

                _host.InvalidateInteractionSurfaces();
            }
        }

        /// <summary>
        /// Seeding order: separators stored on the highlight, then separators on the cell's link,
        /// then plain boundaries from either, converted to separators.
        /// </summary>
        private static List<TableColumnSeparator> GetStoredTableSeparators(HighlightEntry highlight, Excel.Range? cell)
        {
            if (highlight.NormalizedColumnSeparators is { Count: > 0 })
            {
                return TableColumnSeparatorGeometry.Clone(highlight.NormalizedColumnSeparators);
            }

            CysaFenCellLink? link = null;
            if (cell != null)
            {
                CysaFenCellLinkService.Instance.TryGetByCell(cell, out link);
            }

            if (link?.NormalizedColumnSeparators is { Count: > 0 })
            {
                return TableColumnSeparatorGeometry.Clone(link.NormalizedColumnSeparators);
            }

            return TableColumnSeparatorGeometry.FromBoundaries(
                highlight.NormalizedColumnBoundaries ?? link?.NormalizedColumnBoundaries ?? Array.Empty<float>());
        }

        /// <summary>
        /// Boundaries and separators are copied, so later edits to the link do not change the
        /// highlight.
        /// </summary>
        private static void ApplyLinkedTableMetadata(HighlightEntry highlight, CysaFenCellLink link)
        {
            if (highlight == null || link == null)
            {
                return;
            }

            highlight.TableSnipEndpoint = link.TableSnipEndpoint;
            highlight.NormalizedColumnBoundaries = link.NormalizedColumnBoundaries?.ToArray();
            highlight.NormalizedColumnSeparators = TableColumnSeparatorGeometry.Clone(link.NormalizedColumnSeparators);
        }

        /// <summary>
        /// Adds an anchor highlight for the table's start cell unless one on the same page, sheet
        /// and address already overlaps the table rectangle. When the new anchor has no workbook
        /// path, it gets the link service's workbook key, or the file path if that lookup throws.
        /// </summary>
        private void EnsureTableAnchorHighlightPresent(
            DocumentEntry? document,
            Excel.Range targetCell,
            Rectangle tableRect,
            int page,
            string? filePath,
            Color color,
            string? snipEndpoint,
            bool isSumSnip,
            JsonNode? tableResult)
        {
            if (document?.Highlights == null || targetCell == null || tableRect.Width <= 0 || tableRect.Height <= 0)
            {
                return;
            }

            string? worksheetName = null;
            string? cellAddress = null;
            try { worksheetName = ((Excel._Worksheet?)targetCell.Worksheet)?.Name; } catch { }
            try
            {
                cellAddress = targetCell.get_Address(
                    false,
                    false,
                    Excel.XlReferenceStyle.xlA1,
                    Type.Missing,
                    Type.Missing);
            }
            catch { }

            // The source document path is used as the key only when the workbook key lookup
            // throws.
            string workbookKey = filePath;
            try
            {
                workbookKey = CysaFenCellLinkService.GetWorkbookKey(((Excel._Worksheet?)targetCell.Worksheet)?.Parent as Excel.Workbook);
            }
            catch
            {
            }

            bool alreadyPresent = document.Highlights.Any(h =>
                h != null
                && !h.IsSearchHighlight
                && !h.IsTableCellReferenceOverlay
                && h.Page == page
                && h.Rect.Width > 0
                && h.Rect.Height > 0
                && (h.Rect.Contains(tableRect)
                    || tableRect.Contains(h.Rect)
                    || h.Rect.IntersectsWith(tableRect))
                && string.Equals(h.WorksheetName ?? string.Empty, worksheetName ?? string.Empty, StringComparison.OrdinalIgnoreCase)
                && string.Equals(h.CellAddress ?? string.Empty, cellAddress ?? string.Empty, StringComparison.OrdinalIgnoreCase));

            if (alreadyPresent)
            {
                return;
            }

            var anchor = AddHighlightForCellToDocument(document, targetCell, tableRect, page, _host.ExcelService, color, snipEndpoint, isSumSnip);
            TryAssignLinkedTableFootprintFromJson(anchor, tableResult);
            if (anchor != null && string.IsNullOrWhiteSpace(anchor.WorkbookPath))
            {
                anchor.WorkbookPath = workbookKey;
            }
        }

        /// <summary>
        /// Selection failures are ignored; callers continue with the write either way.
        /// </summary>
        private static void TrySelectCell(Excel.Range targetCell)
        {
            try
            {
                targetCell?.Select();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Walks every cell of the written area starting at startCell. For each non-empty cell it
        /// creates or updates the cell link and adds an overlay whose rectangle is that cell's
        /// slice of the table rectangle. Overlays are marked IsTableCellReferenceOverlay, so hit
        /// tests, layering and editing skip them. Each cell's COM reference is released in finally.
        /// </summary>
        private void TryAddPerEntryTableHighlights(
            DocumentEntry? document,
            Excel.Range startCell,
            JsonNode tableResult,
            Rectangle tableRect,
            int page,
            string? filePath,
            Color color,
            bool applyCellColor,
            string? snipEndpoint,
            bool isSumSnip,
            bool includeStartCellHighlight,
            IReadOnlyList<float>? normalizedColumnBoundaries,
            IReadOnlyList<TableColumnSeparator>? normalizedColumnSeparators = null)
        {
            if (document == null || startCell == null || tableResult == null || tableRect.Width <= 0 || tableRect.Height <= 0)
            {
                return;
            }

            if (!TryGetTableShape(tableResult, out int totalRows, out int totalColumns))
            {
                return;
            }

            Excel.Worksheet? worksheet = null;
            try
            {
                worksheet = startCell.Worksheet;
            }
            catch
            {
                worksheet = null;
            }

            if (worksheet == null)
            {
                return;
            }

            int startRow = 0;
            int startCol = 0;
            try
            {
                startRow = startCell.Row;
                startCol = startCell.Column;
            }
            catch
            {
            }

            if (startRow <= 0 || startCol <= 0)
            {
                return;
            }

            IReadOnlyList<TableColumnSeparator> columnBoundaries = normalizedColumnSeparators
                ?? TableColumnSeparatorGeometry.FromBoundaries(normalizedColumnBoundaries);

            // When the separator count does not match the table's columns, evenly spaced columns
            // are used. Example: 4 columns give boundaries 0.25, 0.5 and 0.75.
            if (columnBoundaries.Count != totalColumns - 1)
            {
                columnBoundaries = TableColumnSeparatorGeometry.FromBoundaries(
                    Enumerable.Range(1, totalColumns - 1).Select(c => c / (float)totalColumns).ToList());
            }

            string workbookKey = filePath;
            try
            {
                string keyFromWorkbook = CysaFenCellLinkService.GetWorkbookKey(((Excel._Worksheet?)startCell.Worksheet)?.Parent as Excel.Workbook);
                if (!string.IsNullOrWhiteSpace(keyFromWorkbook))
                {
                    workbookKey = keyFromWorkbook;
                }
            }
            catch
            {
            }

            for (var row = 0; row < totalRows; row++)
            {
                for (var col = 0; col < totalColumns; col++)
                {
                    // The start cell normally already has the anchor highlight, so it is skipped
                    // unless the caller asks for it.
                    if (!includeStartCellHighlight && row == 0 && col == 0)
                    {
                        continue;
                    }

                    Excel.Range? cell = null;
                    try
                    {
                        // The Cells indexer is 1-based, and startRow and startCol are already
                        // 1-based, so the loop offsets start at 0.
                        cell = ((Excel._Worksheet)worksheet).Cells[startRow + row, startCol + col] as Excel.Range;
                        if (cell == null)
                        {
                            continue;
                        }

                        string? val = null;
                        try
                        {
                            val = Convert.ToString(cell.Value2);
                        }
                        catch
                        {
                        }

                        if (string.IsNullOrWhiteSpace(val))
                        {
                            continue;
                        }

                        Rectangle rect = BuildTableCellRect(tableRect, row, col, totalRows, columnBoundaries);
                        if (rect.Width <= 0 || rect.Height <= 0)
                        {
                            continue;
                        }

                        string? linkedSnipId = null;
                        if (CysaFenCellLinkService.Instance.TryGetByCell(cell, out var existingLink) && existingLink != null)
                        {
                            linkedSnipId = existingLink.SnipId;
                        }

                        // The link is created or updated with the overlay rectangle; an existing
                        // link passes its snip id back in, so the id is kept.
                        CysaFenCellLink meta = _host.ExcelService.AddOrUpdateCellLink(
                            cell,
                            rect,
                            color,
                            page,
                            filePath,
                            null,
                            snipEndpoint,
                            null,
                            null,
                            0,
                            0,
                            true,
                            linkedSnipId,
                            null,
                            null,
                            null);

                        // Only the first row is colored, matching the header coloring.
                        if (applyCellColor && row == 0)
                        {
                            _host.ExcelService.ApplySnipCellColor(cell, color);
                        }

                        string? sheetName = null;
                        string? cellAddress = null;
                        try { sheetName = ((Excel._Worksheet?)cell.Worksheet)?.Name; } catch { }
                        try
                        {
                            cellAddress = cell.get_Address(
                                false,
                                false,
                                Excel.XlReferenceStyle.xlA1,
                                Type.Missing,
                                Type.Missing);
                        }
                        catch { }

                        var highlight = new HighlightEntry
                        {
                            Page = page,
                            Rect = rect,
                            Color = color,
                            SnipEndpoint = snipEndpoint,
                            IsSumSnip = isSumSnip,
                            WorkbookPath = workbookKey,
                            WorksheetName = sheetName,
                            CellAddress = cellAddress,
                            IsTableCellReferenceOverlay = true,
                            SnipId = meta?.SnipId,
                            AnchorName = meta?.AnchorName,
                            WorksheetCodeName = meta?.WorksheetCodeName
                        };

                        if (string.IsNullOrWhiteSpace(highlight.SnipId))
                        {
                            highlight.EnsureSnipId();
                        }

                        document.Highlights.Add(highlight);
                    }
                    catch
                    {
                        // ignore per-cell issues
                    }
                    finally
                    {
                        if (cell != null)
                        {
                            // Releasing each cell's COM wrapper keeps references from piling up
                            // across a large table.
                            try { Marshal.ReleaseComObject(cell); } catch { }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes other linked highlights on the anchor's page and sheet that touch the affected
        /// bounds. When the anchor has a workbook path, only highlights from that workbook are
        /// considered. Notes, redactions and search highlights are kept.
        /// </summary>
        private static void RemoveIntersectingLinkedTableHighlights(
            DocumentEntry? document,
            HighlightEntry anchorHighlight,
            Rectangle affectedBounds)
        {
            if (document?.Highlights == null || anchorHighlight == null || affectedBounds.Width <= 0 || affectedBounds.Height <= 0)
            {
                return;
            }

            var anchorWorkbookKey = NormalizeWorkbookPath(anchorHighlight.WorkbookPath);
            var anchorWorksheetKey = anchorHighlight.WorksheetName ?? string.Empty;
            var filterByWorkbookPath = !string.IsNullOrWhiteSpace(anchorWorkbookKey);

            for (var i = document.Highlights.Count - 1; i >= 0; i--)
            {
                var highlight = document.Highlights[i];
                if (highlight == null || ReferenceEquals(highlight, anchorHighlight))
                {
                    continue;
                }

                if (highlight.Page != anchorHighlight.Page
                    || highlight.IsSearchHighlight
                    || highlight.IsRedaction
                    || highlight.IsNoteHighlight
                    || !highlight.HasLinkedCell)
                {
                    continue;
                }

                if (filterByWorkbookPath && !StringsEqual(NormalizeWorkbookPath(highlight.WorkbookPath), anchorWorkbookKey))
                {
                    continue;
                }

                if (!StringsEqual(highlight.WorksheetName, anchorWorksheetKey))
                {
                    continue;
                }

                if (!highlight.Rect.IntersectsWith(affectedBounds))
                {
                    continue;
                }

                document.Highlights.RemoveAt(i);
            }
        }

        /// <summary>
        /// Drops any other linked-cell rectangle that points at the same worksheet+address as <paramref name="anchorHighlight"/>.
        /// </summary>
        private static void RemoveSiblingHighlightsForSameLinkedCell(
            DocumentEntry? document,
            HighlightEntry anchorHighlight)
        {
            // Unlike the intersecting removal, page and rectangle do not matter here: any linked
            // highlight for the same address is dropped, including ones on other pages.
            if (document?.Highlights == null || anchorHighlight == null || !anchorHighlight.HasLinkedCell)
            {
                return;
            }

            var anchorWorkbookKey = NormalizeWorkbookPath(anchorHighlight.WorkbookPath);
            var ws = anchorHighlight.WorksheetName ?? string.Empty;
            var addr = anchorHighlight.CellAddress ?? string.Empty;
            var filterByWorkbookPath = !string.IsNullOrWhiteSpace(anchorWorkbookKey);

            for (var i = document.Highlights.Count - 1; i >= 0; i--)
            {
                var highlight = document.Highlights[i];
                if (highlight == null || ReferenceEquals(highlight, anchorHighlight))
                {
                    continue;
                }

                if (highlight.IsSearchHighlight || highlight.IsRedaction || highlight.IsNoteHighlight)
                {
                    continue;
                }

                if (!highlight.HasLinkedCell)
                {
                    continue;
                }

                if (filterByWorkbookPath && !StringsEqual(NormalizeWorkbookPath(highlight.WorkbookPath), anchorWorkbookKey))
                {
                    continue;
                }

                if (!StringsEqual(highlight.WorksheetName, ws) || !StringsEqual(highlight.CellAddress, addr))
                {
                    continue;
                }

                document.Highlights.RemoveAt(i);
            }
        }

        /// <summary>
        /// Stores the written table's size on the anchor, so a later reprocess can confirm and
        /// clear against the old footprint. Overlays never get a footprint.
        /// </summary>
        private static void TryAssignLinkedTableFootprintFromJson(HighlightEntry? anchor, JsonNode? tableResult)
        {
            if (anchor == null || anchor.IsTableCellReferenceOverlay || tableResult == null)
            {
                return;
            }

            if (!ExcelService.TryGetTableWriteDimensions(tableResult, out int rows, out int columns))
            {
                return;
            }

            anchor.LinkedTableRowCount = rows;
            anchor.LinkedTableColumnCount = columns;
        }

        /// <summary>
        /// Rows are the data array's length (or "rows" when there is no data), plus one header row
        /// when real headers exist. Example: 5 data rows with 3 real headers give 6x3, and the
        /// synthetic table from BuildManualTableFromWords gives 5x3. Any JSON type mismatch returns
        /// false.
        /// </summary>
        private static bool TryGetTableShape(JsonNode? tableResult, out int totalRows, out int totalColumns)
        {
            totalRows = 0;
            totalColumns = 0;
            try
            {
                var tables = tableResult?["tables"] as JsonArray;
                var table = tables != null && tables.Count > 0 ? tables[0] : null;
                if (table == null)
                {
                    return false;
                }

                var headers = table["headers"] as JsonArray;
                var data = table["data"] as JsonArray;
                int rowFromRowsKey = table["rows"]?.GetValue<int>() ?? 0;
                int bodyRowCount = data?.Count ?? 0;
                int dataRows = bodyRowCount > 0 ? bodyRowCount : rowFromRowsKey;
                int columnCount = table["columns"]?.GetValue<int>() ?? 0;
                if (columnCount <= 0)
                {
                    columnCount = headers?.Count ?? 0;
                }

                if (columnCount <= 0 && data != null && data.Count > 0 && data[0] is JsonObject firstRow)
                {
                    columnCount = firstRow.Count;
                }

                bool synthetic = table["synthetic_headers"]?.GetValue<bool>() ?? false;
                int headerRow = headers != null && headers.Count > 0 && !synthetic ? 1 : 0;
                if (dataRows < 0)
                {
                    dataRows = 0;
                }

                if (columnCount < 0)
                {
                    columnCount = 0;
                }

                totalRows = dataRows + headerRow;
                totalColumns = columnCount;
                return totalRows > 0 && totalColumns > 0;
            }
            catch
            {
                totalRows = 0;
                totalColumns = 0;
                return false;
            }
        }

        /// <summary>
        /// Rows are equal slices of the table height, and columns come from the separators across
        /// this row's band. Example: a table 300 high with 3 rows gives row 1 the band 1/3 to 2/3,
        /// from top + 100 to top + 200. The last row always ends at the table bottom, so rounding
        /// leaves no gap.
        /// </summary>
        private static Rectangle BuildTableCellRect(
            Rectangle tableRect,
            int row,
            int col,
            int totalRows,
            IReadOnlyList<TableColumnSeparator> separators)
        {
            // col may equal separators.Count, which is the last column.
            if (totalRows <= 0 || row < 0 || row >= totalRows || col < 0 || col > separators.Count)
            {
                return Rectangle.Empty;
            }

            float rowTop = row / (float)totalRows;
            float rowBottom = (row + 1) / (float)totalRows;
            TableColumnSeparatorGeometry.GetHorizontalExtents(
                separators,
                col,
                rowTop,
                rowBottom,
                out float leftNorm,
                out float rightNorm);

            int left = tableRect.Left + (int)Math.Floor(leftNorm * tableRect.Width);
            int right = tableRect.Left + (int)Math.Ceiling(rightNorm * tableRect.Width);
            int top = tableRect.Top + (int)Math.Floor(rowTop * tableRect.Height);
            int bottom = row == totalRows - 1
                ? tableRect.Bottom
                : tableRect.Top + (int)Math.Floor(rowBottom * tableRect.Height);

            // Width and height are forced to at least 1.
            return Rectangle.FromLTRB(left, top, Math.Max(left + 1, right), Math.Max(top + 1, bottom));
        }

        /// <summary>
        /// Treats a cell as a table cell when its comment contains "Table extracted from:"; any COM
        /// error means no.
        /// </summary>
        private static bool IsLikelyTableCell(Excel.Range? cell)
        {
            try
            {
                var comment = cell?.Comment;
                if (comment == null)
                {
                    return false;
                }

                var text = comment.Text(Type.Missing, Type.Missing, Type.Missing);
                return !string.IsNullOrWhiteSpace(text) && text.IndexOf("Table extracted from:", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch
            {
                return false;
            }
        }

        private static string ResolveEndpointForHighlight(HighlightEntry? highlight, Excel.Range? cell)
        {
            // Always use the endpoint saved on the highlight (what the user actually selected when ticking/snipping).
            // Excel cell comments are unreliable for table detection and would override Tick/Error/Text marks.
            if (highlight != null && !string.IsNullOrWhiteSpace(highlight.SnipEndpoint))
            {
                return highlight.SnipEndpoint;
            }

            return IsLikelyTableCell(cell) ? "/detect_table" : "/ocr";
        }

        /// <summary>
        /// Finds the workbook by full name or short name among the open workbooks, falling back to
        /// the active workbook when none matches. It then finds the sheet by name and returns the
        /// range at the stored address. Null when Excel, a workbook or the sheet is missing.
        /// </summary>
        private static Excel.Range? ResolveLinkedCell(HighlightEntry? highlight)
        {
            if (highlight == null || !highlight.HasLinkedCell)
            {
                return null;
            }

            try
            {
                Excel.Application? app = Globals.ThisAddIn?.Application;
                if (app == null)
                {
                    return null;
                }

                Excel.Workbook? selectedWorkbook = app.ActiveWorkbook;
                if (selectedWorkbook == null)
                {
                    return null;
                }

                if (!string.IsNullOrWhiteSpace(highlight.WorkbookPath))
                {
                    foreach (Excel.Workbook wb in app.Workbooks)
                    {
                        try
                        {
                            var fullName = ((Excel._Workbook?)wb)?.FullName ?? string.Empty;
                            var wbName = ((Excel._Workbook?)wb)?.Name ?? string.Empty;
                            if (string.Equals(fullName, highlight.WorkbookPath, StringComparison.OrdinalIgnoreCase)
                                || string.Equals(wbName, highlight.WorkbookPath, StringComparison.OrdinalIgnoreCase))
                            {
                                selectedWorkbook = wb;
                                break;
                            }
                        }
                        catch
                        {
                        }
                    }
                }

                foreach (Excel.Worksheet? ws in ((Excel._Workbook)selectedWorkbook).Worksheets)
                {
                    try
                    {
                        if (string.Equals(((Excel._Worksheet)ws).Name, highlight.WorksheetName, StringComparison.OrdinalIgnoreCase))
                        {
                            return ((Excel._Worksheet)ws).get_Range(highlight.CellAddress);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Correction is for text and sum snips: overlays, status markers and table snips are
        /// excluded, but a sum snip is allowed even when its endpoint is a table one.
        /// </summary>
        private static bool ShouldAllowManualCorrection(HighlightEntry highlight)
        {
            if (highlight == null)
            {
                return false;
            }

            if (highlight.IsTableCellReferenceOverlay)
            {
                return false;
            }

            if (IsStatusSnipKey(highlight.SnipEndpoint))
            {
                return false;
            }

            if (highlight.IsSumSnip)
            {
                return true;
            }

            return (highlight.SnipEndpoint ?? string.Empty).IndexOf("detect_table", StringComparison.OrdinalIgnoreCase) < 0;
        }

        /// <summary>
        /// Modal text prompt that returns the entered text, or null on cancel; all controls are
        /// disposed when the method returns.
        /// </summary>
        private static string? PromptForSnipValue(string currentValue, string title)
        {
            using var dialog = new Form();
            using var input = new TextBox();
            using var okButton = new Button();
            using var cancelButton = new Button();
            using var prompt = new Label();
            dialog.Text = title;
            dialog.FormBorderStyle = FormBorderStyle.Sizable;
            dialog.StartPosition = FormStartPosition.CenterParent;
            dialog.MinimizeBox = false;
            dialog.MaximizeBox = false;
            dialog.AutoScaleMode = AutoScaleMode.Dpi;
            dialog.Font = SystemFonts.MessageBoxFont;
            dialog.MinimumSize = GetPromptMinimumSize();
            dialog.ClientSize = GetPromptClientSize();

            prompt.Text = "Correct value:";
            prompt.AutoSize = true;
            prompt.Margin = new Padding(0, 0, 0, 8);

            input.Dock = DockStyle.Top;
            input.Margin = new Padding(0, 0, 0, 12);
            input.Text = currentValue ?? string.Empty;

            okButton.Text = "OK";
            okButton.DialogResult = DialogResult.OK;
            okButton.AutoSize = true;
            okButton.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            okButton.MinimumSize = GetPromptButtonMinimumSize(okButton.Text);
            okButton.Padding = new Padding(12, 4, 12, 4);
            okButton.Margin = new Padding(8, 0, 0, 0);

            cancelButton.Text = "Cancel";
            cancelButton.DialogResult = DialogResult.Cancel;
            cancelButton.AutoSize = true;
            cancelButton.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            cancelButton.MinimumSize = GetPromptButtonMinimumSize(cancelButton.Text);
            cancelButton.Padding = new Padding(12, 4, 12, 4);
            cancelButton.Margin = new Padding(8, 0, 0, 0);

            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4,
                Padding = new Padding(14)
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var buttonLayout = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = true,
                Margin = Padding.Empty
            };
            // The right-to-left flow puts OK at the right edge and Cancel to its left.
            buttonLayout.Controls.Add(okButton);
            buttonLayout.Controls.Add(cancelButton);

            layout.Controls.Add(prompt, 0, 0);
            layout.Controls.Add(input, 0, 1);
            layout.Controls.Add(new Panel { Dock = DockStyle.Fill }, 0, 2);
            layout.Controls.Add(buttonLayout, 0, 3);
            dialog.Controls.Add(layout);
            dialog.AcceptButton = okButton;
            dialog.CancelButton = cancelButton;

            // The dialog is fitted to the screen once shown, then focus goes to the text box with
            // its contents selected, so typing replaces the old value.
            dialog.Shown += (_, _) =>
            {
                EnsurePromptFitsWorkingArea(dialog);
                input.Focus();
                input.SelectAll();
            };
            DialogWindowStateManager.Attach(dialog, "ImageViewerInteractionController.CorrectValuePrompt");

            // An OK with an empty box returns an empty string, not null, so the caller writes an
            // empty value.
            return dialog.ShowDialog() == DialogResult.OK ? input.Text ?? string.Empty : null;
        }

        /// <summary>
        /// Example: text measuring 40x15 gives max(88, 74) by max(34, 29), which is 88x34.
        /// </summary>
        private static Size GetPromptButtonMinimumSize(string text)
        {
            Size textSize = TextRenderer.MeasureText(
                text ?? string.Empty,
                SystemFonts.MessageBoxFont,
                Size.Empty,
                TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);

            return new Size(Math.Max(88, textSize.Width + 34), Math.Max(34, textSize.Height + 14));
        }

        /// <summary>
        /// Example on a 1920x1040 working area: width min(380, max(320, 1840)) = 380 and height
        /// min(180, max(160, 960)) = 180; small screens still get at least 320x160.
        /// </summary>
        private static Size GetPromptMinimumSize()
        {
            Rectangle workingArea = GetPromptWorkingArea();
            return new Size(
                Math.Min(380, Math.Max(320, workingArea.Width - 80)),
                Math.Min(180, Math.Max(160, workingArea.Height - 80)));
        }

        /// <summary>
        /// Example on the same 1920x1040 area: min(520, max(420, 1800)) = 520 by min(190, max(170,
        /// 920)) = 190.
        /// </summary>
        private static Size GetPromptClientSize()
        {
            Rectangle workingArea = GetPromptWorkingArea();
            return new Size(
                Math.Min(520, Math.Max(420, workingArea.Width - 120)),
                Math.Min(190, Math.Max(170, workingArea.Height - 120)));
        }

        /// <summary>
        /// Shrinks the form to 24 pixels less than the working area, but never below its minimum
        /// size, then centers it.
        /// </summary>
        private static void EnsurePromptFitsWorkingArea(Form form)
        {
            if (form == null)
            {
                return;
            }

            Rectangle workingArea = GetPromptWorkingArea();
            form.Size = new Size(
                Math.Max(form.MinimumSize.Width, Math.Min(form.Width, workingArea.Width - 24)),
                Math.Max(form.MinimumSize.Height, Math.Min(form.Height, workingArea.Height - 24)));
            form.Location = new Point(
                workingArea.Left + Math.Max(0, (workingArea.Width - form.Width) / 2),
                workingArea.Top + Math.Max(0, (workingArea.Height - form.Height) / 2));
        }

        /// <summary>
        /// Uses the primary screen's working area; if that cannot be read, a fixed 1024x768 area is
        /// used.
        /// </summary>
        private static Rectangle GetPromptWorkingArea()
        {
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
        /// Builds a double click from two single left clicks; true means the click was consumed.
        /// </summary>
        private bool TryHandleCorrectionDoubleClick(MouseEventArgs? e)
        {
            if (e == null || e.Button != MouseButtons.Left)
            {
                return false;
            }

            if (!IsSecondClick(e.Location))
            {
                return false;
            }

            HandleMouseDoubleClick(e);
            return true;
        }

        /// <summary>
        /// Eight handles around a highlight; None means the pointer is on no handle.
        /// </summary>
        private enum ResizeHandle
        {
            None,
            TopLeft,
            Top,
            TopRight,
            Right,
            BottomRight,
            Bottom,
            BottomLeft,
            Left
        }

        /// <summary>
        /// Result of one accepted dialog round: the extracted table JSON, a copy of the separators,
        /// their straight-boundary form, and the header flag.
        /// </summary>
        private sealed class ManualTableAdjustment
        {
            public JsonNode Table { get; set; } = null!;
            public List<TableColumnSeparator> Separators { get; set; } = new();
            public IReadOnlyList<float> StraightBoundaries { get; set; } = Array.Empty<float>();
            public bool FirstRowIsHeader { get; set; }
        }

        /// <summary>
        /// Word box in the coordinate space of its source (the page or the crop), with its center
        /// and a size floored at 1.
        /// </summary>
        private sealed class ManualWord
        {
            public string Text { get; set; } = string.Empty;
            public float MinX { get; set; }
            public float MaxX { get; set; }
            public float MinY { get; set; }
            public float MaxY { get; set; }
            public float Cx { get; set; }
            public float Cy { get; set; }
            public float Width { get; set; }
            public float Height { get; set; }
        }

        /// <summary>
        /// One character's ordered box and center, used to regroup characters into rows and words.
        /// </summary>
        private sealed class CharacterSample
        {
            public char Character { get; set; }
            public float Left { get; set; }
            public float Right { get; set; }
            public float Top { get; set; }
            public float Bottom { get; set; }
            public float Cx { get; set; }
            public float Cy { get; set; }
        }

        /// <summary>
        /// Compares with the previous left click using the system double-click time and area, then
        /// records this click, so a third quick click also counts as a second click. Example:
        /// clicks 300 ms and 2 pixels apart, with a 500 ms limit and a 4x4 area, return true. A
        /// negative elapsed time, as after a tick counter wrap, and the first click (tick 0) return
        /// false.
        /// </summary>
        private bool IsSecondClick(Point currentPoint)
        {
            var now = Environment.TickCount;
            var elapsed = now - _lastLeftClickTick;
            var withinTime = _lastLeftClickTick != 0 && elapsed >= 0 && elapsed <= SystemInformation.DoubleClickTime;
            var dragSize = SystemInformation.DoubleClickSize;
            var withinSize = Math.Abs(currentPoint.X - _lastLeftClickPoint.X) <= dragSize.Width
                && Math.Abs(currentPoint.Y - _lastLeftClickPoint.Y) <= dragSize.Height;

            var result = withinTime && withinSize;
            _lastLeftClickTick = now;
            _lastLeftClickPoint = currentPoint;
            return result;
        }
    }
}
