using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelAddIn1
{
    /// <summary>
    /// Undo and redo of snips, per workbook. A snip runs between BeginSnip and CompleteSnip; the
    /// Excel writes inside it call CaptureCell or CaptureBlock first, which record the cells'
    /// contents and formats, the cell links there and their highlights as they were before
    /// (SnipUndoSnapshot). A completed snip that captured something becomes one undo step. Undo
    /// first records the region as it is now (that record is the redo step) and then puts the
    /// snapshots back, newest first; redo puts the recorded state back the same way.
    /// </summary>
    internal sealed class CysaFenSnipUndoService
    {
        private const int MaxStepsPerWorkbook = 50;
        private const int ColorIndexNone = -4142;

        private sealed class WorkbookHistory
        {
            public readonly List<SnipUndoAction> Undo = new List<SnipUndoAction>();
            public readonly List<SnipRedoEntry> Redo = new List<SnipRedoEntry>();
        }

        public static CysaFenSnipUndoService Instance { get; } = new CysaFenSnipUndoService();

        private readonly object _sync = new object();
        /// <summary>
        /// Workbook keys match regardless of case everywhere in this class.
        /// </summary>
        private readonly Dictionary<string, WorkbookHistory> _histories =
            new Dictionary<string, WorkbookHistory>(StringComparer.OrdinalIgnoreCase);
        private SnipUndoAction _pending;
        private int _pendingDepth;
        private bool _pendingCompleted;
        /// <summary>
        /// Set only while Restore writes.
        /// </summary>
        private bool _restoring;

        private CysaFenSnipUndoService()
        {
        }

        /// <summary>True when the active workbook has a snip to undo.</summary>
        public bool HasPending
        {
            get
            {
                lock (_sync)
                {
                    return TryGetHistory(ActiveWorkbookKey(), out var history) && history.Undo.Count > 0;
                }
            }
        }

        /// <summary>True when the active workbook has an undone snip to redo.</summary>
        public bool HasRedoPending
        {
            get
            {
                lock (_sync)
                {
                    return TryGetHistory(ActiveWorkbookKey(), out var history) && history.Redo.Count > 0;
                }
            }
        }

        /// <summary>
        /// Opens an undo step. Snips that overlap (a second one started while the first awaits
        /// OCR) share one step, which closes when the last of them completes.
        /// </summary>
        public void BeginSnip()
        {
            lock (_sync)
            {
                if (_pendingDepth == 0)
                {
                    _pending = new SnipUndoAction();
                    _pendingCompleted = false;
                }

                _pendingDepth++;
            }
        }

        /// <summary>
        /// Closes the step opened by BeginSnip. The step is kept only when some snip in it
        /// completed and something was captured; keeping it clears the workbook's redo steps.
        /// </summary>
        public void CompleteSnip(bool completed)
        {
            SnipUndoAction action;
            lock (_sync)
            {
                if (_pendingDepth == 0)
                {
                    return;
                }

                // Any completed snip in an overlapping group keeps the whole step, even if the
                // others were cancelled.
                _pendingCompleted |= completed;
                if (--_pendingDepth > 0)
                {
                    return;
                }

                // _pending is cleared under the lock so no further capture joins the step.
                // RecordCompletion reads Excel and runs outside the lock.
                action = _pending;
                _pending = null;
                if (!_pendingCompleted || action == null || action.Snapshots.Count == 0)
                {
                    return;
                }
            }

            // A failure here is only logged and the step is still kept. Its completed values may
            // then be partial or empty, and the change check compares only what was recorded.
            try
            {
                RecordCompletion(action);
            }
            catch (Exception ex)
            {
                CysaFenDebugLog.LogException("SnipUndo", ex, "Record snip result");
            }

            lock (_sync)
            {
                // The step is filed under the workbook of its first snapshot.
                var history = GetOrCreateHistory(action.Snapshots[0].WorkbookKey);
                history.Undo.Add(action);
                // The undo list is capped. The 51st step drops the oldest. The redo list has no
                // cap of its own, and it is cleared by every new step.
                if (history.Undo.Count > MaxStepsPerWorkbook)
                {
                    history.Undo.RemoveAt(0);
                }

                history.Redo.Clear();
            }
        }

        /// <summary>
        /// Records one cell before a snip writes it. Outside a snip, or when the cell is already
        /// recorded in this step, nothing happens. Throws SnipUndoCaptureException when the cell
        /// cannot be read, so the write does not go ahead without a way back.
        /// </summary>
        public static void CaptureCell(Excel.Range cell)
        {
            // Checked first, so no Excel reads happen outside a snip.
            if (cell == null || !Instance.IsCapturing)
            {
                return;
            }

            Excel.Worksheet worksheet;
            try
            {
                worksheet = cell.Worksheet;
            }
            catch (Exception ex)
            {
                throw new SnipUndoCaptureException("The cell's worksheet could not be read for undo.", ex);
            }

            int row;
            int column;
            try
            {
                row = cell.Row;
                column = cell.Column;
            }
            catch (Exception ex)
            {
                throw new SnipUndoCaptureException("The cell's position could not be read for undo.", ex);
            }

            Instance.CaptureRegion(worksheet, row, column, 1, 1);
        }

        /// <summary>
        /// Records a block of cells (for a table write) before a snip writes it. Cells recorded
        /// earlier in the same step keep their earlier state on undo.
        /// </summary>
        public static void CaptureBlock(Excel.Worksheet worksheet, int startRow, int startColumn, int rowCount, int columnCount)
        {
            if (worksheet == null || !Instance.IsCapturing)
            {
                return;
            }

            // A zero or negative count still records one row or column.
            Instance.CaptureRegion(worksheet, startRow, startColumn, Math.Max(1, rowCount), Math.Max(1, columnCount));
        }

        /// <summary>
        /// Undoes the active workbook's last snip. When the snip's cells were changed since, the
        /// user confirms first.
        /// </summary>
        public bool UndoLastSnip()
        {
            var workbook = ActiveWorkbook();
            string key = CysaFenCellLinkService.GetWorkbookKey(workbook);
            SnipUndoAction action;
            lock (_sync)
            {
                if (!TryGetHistory(key, out var history) || history.Undo.Count == 0)
                {
                    return false;
                }

                action = history.Undo[history.Undo.Count - 1];
            }

            if (!ConfirmIfChangedSince(action, "Undo Cut"))
            {
                return false;
            }

            try
            {
                // The current state must be captured before Restore overwrites it; this capture is
                // the redo step. RecordCompletion then notes the restored state, which redo
                // expects to find.
                var redo = CaptureCurrentState(workbook, action);
                var removedSnipIds = Restore(workbook, action);
                RecordCompletion(redo);
                lock (_sync)
                {
                    var history = GetOrCreateHistory(key);
                    history.Undo.Remove(action);
                    // The step is removed by reference. If it was dropped meanwhile by
                    // NotifyLinkRemoved or RetireHistory, Remove does nothing and only the redo
                    // entry is added.
                    history.Redo.Add(new SnipRedoEntry(action, redo));
                }

                RefreshViewer(workbook, removedSnipIds);
                return true;
            }
            catch (Exception ex)
            {
                CysaFenDebugLog.LogException("SnipUndo", ex, "Undo");
                MessageBox.Show("Undo failed: " + ex.Message, "Undo Cut", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
        }

        /// <summary>Reapplies the active workbook's last undone snip.</summary>
        public bool RedoLastSnip()
        {
            var workbook = ActiveWorkbook();
            string key = CysaFenCellLinkService.GetWorkbookKey(workbook);
            SnipRedoEntry entry;
            lock (_sync)
            {
                if (!TryGetHistory(key, out var history) || history.Redo.Count == 0)
                {
                    return false;
                }

                entry = history.Redo[history.Redo.Count - 1];
            }

            if (!ConfirmIfChangedSince(entry.RedoAction, "Redo Cut"))
            {
                return false;
            }

            try
            {
                var removedSnipIds = Restore(workbook, entry.RedoAction);
                // Redo notes the state it produced on the undo action, which a later undo compares
                // against.
                RecordCompletion(entry.UndoAction);
                lock (_sync)
                {
                    var history = GetOrCreateHistory(key);
                    history.Redo.Remove(entry);
                    history.Undo.Add(entry.UndoAction);
                }

                RefreshViewer(workbook, removedSnipIds);
                return true;
            }
            catch (Exception ex)
            {
                CysaFenDebugLog.LogException("SnipUndo", ex, "Redo");
                MessageBox.Show("Redo failed: " + ex.Message, "Redo Cut", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
        }

        /// <summary>
        /// A link removed by the user makes every step that covers its cell stale, so those steps
        /// are dropped. Removals made by a snip in progress or by undo itself are ignored.
        /// </summary>
        public void NotifyLinkRemoved(string workbookKey, string worksheetName, string cellAddress)
        {
            lock (_sync)
            {
                // Links removed by RestoreLinks while _restoring is set, or by a snip still open,
                // are part of a step and must not drop it.
                if (_restoring || _pendingDepth > 0 || !TryGetHistory(workbookKey, out var history))
                {
                    return;
                }

                history.Undo.RemoveAll(action => Covers(action, worksheetName, cellAddress));
                // A redo entry goes when either side of it covers the cell.
                history.Redo.RemoveAll(entry => Covers(entry.UndoAction, worksheetName, cellAddress)
                    || Covers(entry.RedoAction, worksheetName, cellAddress));
            }
        }

        /// <summary>The workbook's undo and redo steps with the document paths each touches.</summary>
        public IReadOnlyList<UndoMention> DescribeHistory(Excel.Workbook workbook)
        {
            lock (_sync)
            {
                if (!TryGetHistory(CysaFenCellLinkService.GetWorkbookKey(workbook), out var history))
                {
                    return Array.Empty<UndoMention>();
                }

                var mentions = history.Undo
                    .Select(action => new UndoMention(action.Id, false, DocumentPathsOf(action)))
                    .ToList();
                // Redo entries are flagged true, with the paths of both sides merged once each,
                // ignoring case.
                mentions.AddRange(history.Redo.Select(entry => new UndoMention(
                    entry.Id,
                    true,
                    DocumentPathsOf(entry.UndoAction).Concat(DocumentPathsOf(entry.RedoAction))
                        .Distinct(StringComparer.OrdinalIgnoreCase).ToList())));
                return mentions;
            }
        }

        /// <summary>Drops the steps with the given ids (undo action ids or redo entry ids).</summary>
        public void RetireHistory(Excel.Workbook workbook, IEnumerable<string> historyIds)
        {
            if (historyIds == null)
            {
                return;
            }

            var ids = new HashSet<string>(historyIds.Where(id => !string.IsNullOrWhiteSpace(id)), StringComparer.OrdinalIgnoreCase);
            if (ids.Count == 0)
            {
                return;
            }

            lock (_sync)
            {
                if (!TryGetHistory(CysaFenCellLinkService.GetWorkbookKey(workbook), out var history))
                {
                    return;
                }

                history.Undo.RemoveAll(action => ids.Contains(action.Id));
                // A redo entry matches by its own id or by the id of its undo action.
                history.Redo.RemoveAll(entry => ids.Contains(entry.Id) || ids.Contains(entry.UndoAction.Id));
            }
        }

        /// <summary>Moves a workbook's history to its new key after Save As.</summary>
        public void RekeyWorkbook(string oldKey, string newKey)
        {
            if (string.IsNullOrWhiteSpace(oldKey) || string.IsNullOrWhiteSpace(newKey))
            {
                return;
            }

            lock (_sync)
            {
                if (!_histories.TryGetValue(oldKey, out var history))
                {
                    return;
                }

                _histories.Remove(oldKey);
                // Any history already under newKey is replaced.
                _histories[newKey] = history;
                var actions = history.Undo
                    .Concat(history.Redo.SelectMany(entry => new[] { entry.UndoAction, entry.RedoAction }));
                // Snapshots carry the key too. LinksInRegion, FindWorkbook and CompleteSnip look
                // workbooks up by it.
                foreach (var snapshot in actions.SelectMany(action => action.Snapshots))
                {
                    snapshot.WorkbookKey = newKey;
                }
            }
        }

        /// <summary>Forgets a closed workbook's history.</summary>
        public void ClearForWorkbookKey(string workbookKey)
        {
            if (string.IsNullOrWhiteSpace(workbookKey))
            {
                return;
            }

            lock (_sync)
            {
                _histories.Remove(workbookKey);
            }
        }

        private bool IsCapturing
        {
            get
            {
                lock (_sync)
                {
                    // Off during a restore, so writes made by undo itself are not recorded as a
                    // new step.
                    return _pending != null && !_restoring;
                }
            }
        }

        private void CaptureRegion(Excel.Worksheet worksheet, int startRow, int startColumn, int rowCount, int columnCount)
        {
            SnipUndoAction pending;
            lock (_sync)
            {
                // Only the reference is taken under the lock. The Excel reads below run without
                // it.
                pending = _pending;
            }

            if (pending == null)
            {
                return;
            }

            string workbookKey;
            string worksheetName;
            try
            {
                workbookKey = CysaFenCellLinkService.GetWorkbookKey(worksheet.Parent as Excel.Workbook);
                worksheetName = worksheet.Name;
            }
            catch (Exception ex)
            {
                throw new SnipUndoCaptureException("The worksheet could not be identified for undo.", ex);
            }

            if (string.IsNullOrWhiteSpace(workbookKey) || string.IsNullOrWhiteSpace(worksheetName))
            {
                throw new SnipUndoCaptureException("The worksheet could not be identified for undo.");
            }

            lock (_sync)
            {
                // A region fully recorded earlier in this step already holds the state to go back to.
                bool allKnown = true;
                // Every cell of the region must already sit in an earlier snapshot of this step on
                // the same sheet. If even one is new, the whole region is snapshotted again.
                // Because Restore works newest first, the overlapping cells still end with the
                // older state. For example, A1 is captured and then A1:B2: undo writes A1:B2 and
                // then A1 again with its value from before the step.
                for (int r = 0; r < rowCount && allKnown; r++)
                {
                    for (int c = 0; c < columnCount && allKnown; c++)
                    {
                        string address = DocumentStateMapper.ToA1(startColumn + c, startRow + r);
                        allKnown = pending.Snapshots.Any(s =>
                            string.Equals(s.WorksheetName, worksheetName, StringComparison.OrdinalIgnoreCase)
                            && Contains(s, address));
                    }
                }

                if (allKnown)
                {
                    return;
                }
            }

            var snapshot = Snapshot(worksheet, workbookKey, worksheetName, startRow, startColumn, rowCount, columnCount);
            lock (_sync)
            {
                pending.Snapshots.Add(snapshot);
            }
        }

        private static SnipUndoSnapshot Snapshot(
            Excel.Worksheet worksheet,
            string workbookKey,
            string worksheetName,
            int startRow,
            int startColumn,
            int rowCount,
            int columnCount)
        {
            var snapshot = new SnipUndoSnapshot
            {
                WorkbookKey = workbookKey,
                WorksheetName = worksheetName,
                AnchorAddress = DocumentStateMapper.ToA1(startColumn, startRow),
                StartRow = startRow,
                StartColumn = startColumn,
                RowCount = rowCount,
                ColumnCount = columnCount
            };

            for (int r = 0; r < rowCount; r++)
            {
                for (int c = 0; c < columnCount; c++)
                {
                    // Cells are added row by row, so the cell at (r, c) sits at index r *
                    // ColumnCount + c. Restore walks them in the same order and depends on it.
                    snapshot.Cells.Add(CaptureCellState(worksheet, startRow + r, startColumn + c));
                }
            }

            var state = CysaFenCellLinkService.Instance.GetCachedState(workbookKey);
            foreach (var link in LinksInRegion(snapshot))
            {
                // Links and highlights are cloned so later edits to the live ones leave the
                // snapshot as it was.
                snapshot.PriorLinks.Add(CloneLink(link));
                var highlight = CysaFenCellLinkService.FindHighlightBySnipId(state, link.SnipId);
                if (highlight != null)
                {
                    snapshot.PriorStateHighlights[link.SnipId] = CysaFenHighlightState.FromXElement(highlight.ToXElement());
                }
            }

            return snapshot;
        }

        private static CellUndoSnapshot CaptureCellState(Excel.Worksheet worksheet, int row, int column)
        {
            Excel.Range cell = null;
            var state = new CellUndoSnapshot { Address = DocumentStateMapper.ToA1(column, row) };
            try
            {
                cell = worksheet.Cells[row, column] as Excel.Range;
                if (cell == null)
                {
                    throw new SnipUndoCaptureException("Cell " + state.Address + " could not be read for undo.");
                }

                state.Value2 = cell.Value2;
                state.Formula = cell.Formula as string;
                // Only text starting with "=" counts as a formula. Constants go back through
                // Value2.
                state.HasFormula = state.Formula != null && state.Formula.StartsWith("=", StringComparison.Ordinal);
            }
            catch (SnipUndoCaptureException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new SnipUndoCaptureException("Cell " + state.Address + " could not be read for undo.", ex);
            }

            // Formats are put back where they could be read; one that cannot be read stays as the
            // snip leaves it.
            TryRead(() => state.NumberFormat = cell.NumberFormat as string);
            TryRead(() => state.WrapText = Convert.ToBoolean(cell.WrapText, CultureInfo.InvariantCulture));
            TryRead(() => state.ShrinkToFit = Convert.ToBoolean(cell.ShrinkToFit, CultureInfo.InvariantCulture));
            TryRead(() => state.HorizontalAlignment = Convert.ToInt32(cell.HorizontalAlignment, CultureInfo.InvariantCulture));
            TryRead(() => state.VerticalAlignment = Convert.ToInt32(cell.VerticalAlignment, CultureInfo.InvariantCulture));
            TryRead(() => state.FontBold = Convert.ToBoolean(cell.Font.Bold, CultureInfo.InvariantCulture));
            TryRead(() => state.FontColor = cell.Font.Color);
            TryRead(() => state.InteriorColorIndex = cell.Interior.ColorIndex);
            TryRead(() => state.InteriorColor = cell.Interior.Color);
            TryRead(() =>
            {
                var comment = cell.Comment;
                state.CommentText = comment != null ? comment.Text(Type.Missing, Type.Missing, Type.Missing) : null;
            });
            return state;
        }

        private static void RestoreCellState(Excel.Worksheet worksheet, int row, int column, CellUndoSnapshot state)
        {
            var cell = worksheet.Cells[row, column] as Excel.Range;
            if (cell == null || state == null)
            {
                return;
            }

            // The number format goes back before the value so the value lands in a cell already
            // formatted as it was. Excel reads a written string as typed input, and with the
            // snip's format still in place it could turn text such as a leading-zero code into a
            // number.
            TryWrite(() => { if (state.NumberFormat != null) cell.NumberFormat = state.NumberFormat; });
            if (state.HasFormula)
            {
                cell.Formula = state.Formula;
            }
            else
            {
                // The value and formula writes are not wrapped, so a failure here aborts the
                // restore. Formats are best effort.
                cell.Value2 = state.Value2;
            }

            TryWrite(() => cell.WrapText = state.WrapText);
            TryWrite(() => cell.ShrinkToFit = state.ShrinkToFit);
            // 0 and null mean the value was not read at capture. Such values are left as they are.
            TryWrite(() => { if (state.HorizontalAlignment != 0) cell.HorizontalAlignment = state.HorizontalAlignment; });
            TryWrite(() => { if (state.VerticalAlignment != 0) cell.VerticalAlignment = state.VerticalAlignment; });
            TryWrite(() => cell.Font.Bold = state.FontBold);
            TryWrite(() => { if (state.FontColor != null) cell.Font.Color = state.FontColor; });
            TryWrite(() =>
            {
                // Excel's no-fill index (xlColorIndexNone) cannot be written as a colour, so it is
                // written as an index. Any other fill goes back by colour.
                if (state.InteriorColorIndex != null && Convert.ToInt32(state.InteriorColorIndex, CultureInfo.InvariantCulture) == ColorIndexNone)
                    cell.Interior.ColorIndex = ColorIndexNone;
                else if (state.InteriorColor != null)
                    cell.Interior.Color = state.InteriorColor;
            });
            TryWrite(() =>
            {
                string current = cell.Comment != null ? cell.Comment.Text(Type.Missing, Type.Missing, Type.Missing) : null;
                // An unchanged comment is left in place rather than rebuilt. A null or empty
                // recorded text leaves the cell with no comment.
                if (string.Equals(current, state.CommentText, StringComparison.Ordinal))
                    return;
                cell.ClearComments();
                if (!string.IsNullOrEmpty(state.CommentText))
                    cell.AddComment(state.CommentText);
            });
        }

        /// <summary>A new step holding each region of the given one as it is now.</summary>
        private static SnipUndoAction CaptureCurrentState(Excel.Workbook workbook, SnipUndoAction action)
        {
            var current = new SnipUndoAction();
            foreach (var snapshot in action.Snapshots)
            {
                // ResolveWorksheet throws when a sheet is gone, so the undo stops here, before
                // anything is written.
                var worksheet = ResolveWorksheet(workbook, snapshot);
                current.Snapshots.Add(Snapshot(
                    worksheet,
                    snapshot.WorkbookKey,
                    snapshot.WorksheetName,
                    snapshot.StartRow,
                    snapshot.StartColumn,
                    snapshot.RowCount,
                    snapshot.ColumnCount));
            }

            return current;
        }

        /// <summary>
        /// Puts each snapshot back, newest first, so a cell recorded twice ends with its earliest
        /// state: cells first, then the links (links made since are removed, earlier ones come
        /// back with their highlights and review state). Returns the snip ids of the links removed.
        /// </summary>
        private HashSet<string> Restore(Excel.Workbook workbook, SnipUndoAction action)
        {
            var removedSnipIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var addIn = Globals.ThisAddIn;
            // While _restoring is set, capture is off and link removals do not drop steps. The
            // flag and both suppressions are undone in finally even when a write fails.
            lock (_sync)
            {
                _restoring = true;
            }

            ExcelService.BeginProgrammaticSnipWrite();
            addIn?.BeginSuppressSheetChange();
            try
            {
                // Newest first, so a cell recorded in several snapshots of the step is written
                // last from its earliest snapshot.
                for (int i = action.Snapshots.Count - 1; i >= 0; i--)
                {
                    var snapshot = action.Snapshots[i];
                    var worksheet = ResolveWorksheet(workbook, snapshot);
                    int index = 0;
                    for (int r = 0; r < snapshot.RowCount; r++)
                    {
                        for (int c = 0; c < snapshot.ColumnCount; c++, index++)
                        {
                            if (index < snapshot.Cells.Count)
                            {
                                RestoreCellState(worksheet, snapshot.StartRow + r, snapshot.StartColumn + c, snapshot.Cells[index]);
                            }
                        }
                    }

                    RestoreLinks(worksheet, snapshot, removedSnipIds);
                }
            }
            finally
            {
                addIn?.EndSuppressSheetChange();
                ExcelService.EndProgrammaticSnipWrite();
                lock (_sync)
                {
                    _restoring = false;
                }
            }

            // A snip id removed from one region but put back as a prior link in any snapshot still
            // has a link, so its highlights must stay in the viewer.
            foreach (var snapshot in action.Snapshots)
            {
                removedSnipIds.ExceptWith(snapshot.PriorLinks.Select(link => link.SnipId ?? string.Empty));
            }

            return removedSnipIds;
        }

        private static void RestoreLinks(Excel.Worksheet worksheet, SnipUndoSnapshot snapshot, HashSet<string> removedSnipIds)
        {
            var service = CysaFenCellLinkService.Instance;
            var prior = new HashSet<string>(
                snapshot.PriorLinks.Select(link => MakeLinkKey(link.CellAddress, link.SnipId)),
                StringComparer.OrdinalIgnoreCase);
            foreach (var link in LinksInRegion(snapshot))
            {
                // Links are matched by cell and snip id together. A link in the region that the
                // snapshot did not hold is one the step created, so it goes.
                if (!prior.Contains(MakeLinkKey(link.CellAddress, link.SnipId)))
                {
                    service.RemoveByCell(worksheet.Range[link.CellAddress], true);
                    if (!string.IsNullOrWhiteSpace(link.SnipId))
                    {
                        removedSnipIds.Add(link.SnipId);
                    }
                }
            }

            foreach (var link in snapshot.PriorLinks)
            {
                snapshot.PriorStateHighlights.TryGetValue(link.SnipId ?? string.Empty, out var highlight);
                // A fresh clone is handed over so the snapshot's own copy stays unchanged for a
                // later undo or redo.
                service.RestoreLinkSnapshot(worksheet.Range[link.CellAddress], CloneLink(link), highlight);
            }
        }

        /// <summary>
        /// Notes the region's values, links and document paths as they stand now, which is what
        /// applying the step expects to find.
        /// </summary>
        private static void RecordCompletion(SnipUndoAction action)
        {
            var workbook = FindWorkbook(action.Snapshots.FirstOrDefault()?.WorkbookKey);
            foreach (var snapshot in action.Snapshots)
            {
                // Cleared first, because the same action is noted again each time it is applied.
                snapshot.CompletedCells.Clear();
                snapshot.CompletedLinks.Clear();
                snapshot.CompletedDocumentPaths.Clear();
                // When the workbook or sheet is not found, no cell values are noted, but links and
                // paths still are.
                var worksheet = workbook != null ? TryResolveWorksheet(workbook, snapshot) : null;
                if (worksheet != null)
                {
                    for (int r = 0; r < snapshot.RowCount; r++)
                    {
                        for (int c = 0; c < snapshot.ColumnCount; c++)
                        {
                            snapshot.CompletedCells[DocumentStateMapper.ToA1(snapshot.StartColumn + c, snapshot.StartRow + r)] =
                                ReadValueText(worksheet, snapshot.StartRow + r, snapshot.StartColumn + c);
                        }
                    }
                }

                foreach (var link in LinksInRegion(snapshot))
                {
                    snapshot.CompletedLinks[link.CellAddress] = link.SnipId;
                    AddPath(snapshot.CompletedDocumentPaths, link.DocumentPath);
                }

                // Paths of the prior links are added too, so the step names the documents on both
                // sides of it.
                foreach (var link in snapshot.PriorLinks)
                {
                    AddPath(snapshot.CompletedDocumentPaths, link.DocumentPath);
                }
            }
        }

        private static bool ConfirmIfChangedSince(SnipUndoAction action, string caption)
        {
            var workbook = FindWorkbook(action.Snapshots.FirstOrDefault()?.WorkbookKey);
            bool changed = false;
            foreach (var snapshot in action.Snapshots)
            {
                // A sheet that can no longer be found counts as changed, so the user is asked.
                var worksheet = workbook != null ? TryResolveWorksheet(workbook, snapshot) : null;
                if (worksheet == null)
                {
                    changed = true;
                    break;
                }

                foreach (var expected in snapshot.CompletedCells)
                {
                    // An address that does not parse, or a cell that can no longer be read, counts
                    // as changed.
                    if (!TryParseA1(expected.Key, out int row, out int column)
                        || !string.Equals(ReadValueText(worksheet, row, column), expected.Value, StringComparison.Ordinal))
                    {
                        changed = true;
                        break;
                    }
                }

                if (changed)
                {
                    break;
                }
            }

            if (!changed)
            {
                return true;
            }

            // Answering No cancels the undo or redo and leaves both lists as they were.
            return MessageBox.Show(
                "The cells of this cut have changed since it was made. Put them back anyway?",
                caption,
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question) == DialogResult.Yes;
        }

        /// <summary>
        /// Drops the removed snips' highlights from the viewer's documents, then reloads the
        /// viewer's highlights from the workbook state, which holds the restored ones.
        /// </summary>
        private static void RefreshViewer(Excel.Workbook workbook, HashSet<string> removedSnipIds)
        {
            try
            {
                var addIn = Globals.ThisAddIn;
                var viewer = addIn?.TryGetActiveViewerForToolHost(createIfMissing: false);
                if (viewer == null || workbook == null)
                {
                    return;
                }

                var documents = viewer.DocumentManager;
                for (int i = 0; documents != null && i < documents.Count; i++)
                {
                    documents.GetDocument(i)?.Highlights.RemoveAll(h => h != null && h.SnipId != null && removedSnipIds.Contains(h.SnipId));
                }

                // The viewer is already bound to the workbook, so links put back come to its documents here.
                var state = CysaFenCellLinkService.Instance.GetCachedState(CysaFenCellLinkService.GetWorkbookKey(workbook));
                // Highlights are added only when no highlight with the same snip id is already
                // present, ignoring case.
                for (int i = 0; documents != null && state?.Documents != null && i < documents.Count; i++)
                {
                    var document = documents.GetDocument(i);
                    var stateDocument = state.Documents.FirstOrDefault(d => d != null && string.Equals(d.OriginalPath, document?.OriginalPath, StringComparison.OrdinalIgnoreCase));
                    foreach (var highlight in stateDocument?.Highlights ?? new List<CysaFenHighlightState>())
                    {
                        if (highlight != null && !document.Highlights.Any(h => h != null && string.Equals(h.SnipId, highlight.SnipId, StringComparison.OrdinalIgnoreCase)))
                            document.Highlights.Add(highlight.ToHighlightEntry());
                    }
                }

                addIn.EnsureViewerStateForWorkbook(workbook, viewer);
                viewer.RefreshHighlightsFromState();
            }
            catch (Exception ex)
            {
                CysaFenDebugLog.LogException("SnipUndo", ex, "Refresh viewer");
            }
        }

        private static IEnumerable<CysaFenCellLink> LinksInRegion(SnipUndoSnapshot snapshot)
        {
            return CysaFenCellLinkService.Instance.GetLinksForWorkbook(snapshot.WorkbookKey)
                .Where(link => link != null
                    && string.Equals(link.WorksheetName, snapshot.WorksheetName, StringComparison.OrdinalIgnoreCase)
                    && Contains(snapshot, link.CellAddress))
                .ToList();
        }

        private static bool Contains(SnipUndoSnapshot snapshot, string address)
        {
            if (!TryParseA1(address, out int row, out int column))
            {
                return false;
            }

            // Half-open bounds. StartRow 3 with RowCount 2 covers rows 3 and 4.
            return row >= snapshot.StartRow && row < snapshot.StartRow + snapshot.RowCount
                && column >= snapshot.StartColumn && column < snapshot.StartColumn + snapshot.ColumnCount;
        }

        private static bool Covers(SnipUndoAction action, string worksheetName, string cellAddress)
        {
            return action != null && action.Snapshots.Any(s =>
                string.Equals(s.WorksheetName, worksheetName, StringComparison.OrdinalIgnoreCase)
                && (s.ContainsAddress(cellAddress) || Contains(s, cellAddress)));
        }

        private static IReadOnlyCollection<string> DocumentPathsOf(SnipUndoAction action)
        {
            var paths = new List<string>();
            if (action == null)
            {
                return paths;
            }

            foreach (var snapshot in action.Snapshots)
            {
                foreach (var path in snapshot.CompletedDocumentPaths)
                {
                    AddPath(paths, path);
                }

                foreach (var link in snapshot.PriorLinks)
                {
                    AddPath(paths, link.DocumentPath);
                }
            }

            return paths;
        }

        private static void AddPath(List<string> paths, string path)
        {
            if (!string.IsNullOrWhiteSpace(path) && !paths.Contains(path, StringComparer.OrdinalIgnoreCase))
            {
                paths.Add(path);
            }
        }

        private static CysaFenCellLink CloneLink(CysaFenCellLink link)
        {
            return new CysaFenCellLink
            {
                SnipId = link.SnipId,
                DocumentPath = link.DocumentPath,
                Page = link.Page,
                Rect = link.Rect,
                Color = link.Color,
                WorksheetName = link.WorksheetName,
                WorksheetCodeName = link.WorksheetCodeName,
                CellAddress = link.CellAddress,
                AnchorName = link.AnchorName,
                Note = link.Note,
                SnipEndpoint = link.SnipEndpoint,
                TableSnipEndpoint = link.TableSnipEndpoint,
                NormalizedColumnBoundaries = link.NormalizedColumnBoundaries?.ToArray(),
                NormalizedColumnSeparators = TableColumnSeparatorGeometry.Clone(link.NormalizedColumnSeparators),
                LinkedTableRowCount = link.LinkedTableRowCount,
                LinkedTableColumnCount = link.LinkedTableColumnCount,
                IsTableCellReferenceOverlay = link.IsTableCellReferenceOverlay,
                ReviewStatus = link.ReviewStatus,
                IsReviewed = link.IsReviewed,
                ReviewedUtc = link.ReviewedUtc,
                ReviewedBy = link.ReviewedBy,
                ExtractedBy = link.ExtractedBy,
                TaskId = link.TaskId,
                ReviewComments = link.ReviewComments != null
                    ? link.ReviewComments.Where(c => c != null).Select(c => SnipReviewComment.FromXElement(c.ToXElement())).ToList()
                    : new List<SnipReviewComment>()
            };
        }

        private static string ReadValueText(Excel.Worksheet worksheet, int row, int column)
        {
            try
            {
                var cell = worksheet.Cells[row, column] as Excel.Range;
                var formula = cell?.Formula as string;
                if (formula != null && formula.StartsWith("=", StringComparison.Ordinal))
                {
                    return formula;
                }

                // An empty cell gives an empty string, and a read failure gives null. That is what
                // the change check compares, ordinally.
                return Convert.ToString(cell?.Value2, CultureInfo.InvariantCulture) ?? string.Empty;
            }
            catch
            {
                return null;
            }
        }

        private static Excel.Worksheet ResolveWorksheet(Excel.Workbook workbook, SnipUndoSnapshot snapshot)
        {
            var worksheet = TryResolveWorksheet(workbook ?? FindWorkbook(snapshot.WorkbookKey), snapshot);
            if (worksheet == null)
            {
                throw new InvalidOperationException("Worksheet '" + snapshot.WorksheetName + "' is no longer in the workbook.");
            }

            return worksheet;
        }

        private static Excel.Worksheet TryResolveWorksheet(Excel.Workbook workbook, SnipUndoSnapshot snapshot)
        {
            if (workbook == null)
            {
                return null;
            }

            try
            {
                foreach (Excel.Worksheet sheet in workbook.Worksheets)
                {
                    if (string.Equals(sheet.Name, snapshot.WorksheetName, StringComparison.OrdinalIgnoreCase))
                    {
                        return sheet;
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        private static Excel.Workbook FindWorkbook(string workbookKey)
        {
            if (string.IsNullOrWhiteSpace(workbookKey))
            {
                return null;
            }

            try
            {
                // The active workbook is tried first, before the open workbooks are walked.
                var active = ActiveWorkbook();
                if (string.Equals(CysaFenCellLinkService.GetWorkbookKey(active), workbookKey, StringComparison.OrdinalIgnoreCase))
                {
                    return active;
                }

                var workbooks = Globals.ThisAddIn?.Application?.Workbooks;
                if (workbooks == null)
                {
                    return null;
                }

                foreach (Excel.Workbook workbook in workbooks)
                {
                    if (string.Equals(CysaFenCellLinkService.GetWorkbookKey(workbook), workbookKey, StringComparison.OrdinalIgnoreCase))
                    {
                        return workbook;
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        private static Excel.Workbook ActiveWorkbook()
        {
            try { return Globals.ThisAddIn?.Application?.ActiveWorkbook; }
            catch { return null; }
        }

        private static string ActiveWorkbookKey()
        {
            return CysaFenCellLinkService.GetWorkbookKey(ActiveWorkbook());
        }

        private bool TryGetHistory(string workbookKey, out WorkbookHistory history)
        {
            history = null;
            return !string.IsNullOrWhiteSpace(workbookKey) && _histories.TryGetValue(workbookKey, out history);
        }

        private WorkbookHistory GetOrCreateHistory(string workbookKey)
        {
            // A null key is filed under the empty string.
            string key = workbookKey ?? string.Empty;
            if (!_histories.TryGetValue(key, out var history))
            {
                history = new WorkbookHistory();
                _histories[key] = history;
            }

            return history;
        }

        private static string MakeLinkKey(string address, string snipId)
        {
            // For example, B2 with no snip id gives "B2|".
            return (address ?? string.Empty) + "|" + (snipId ?? string.Empty);
        }

        private static bool TryParseA1(string address, out int row, out int column)
        {
            row = DocumentStateMapper.ParseRow(address);
            column = DocumentStateMapper.ParseColumnIndex(address);
            // Both parts must be positive, or the address does not count.
            return row > 0 && column > 0;
        }

        private static void TryRead(Action read)
        {
            // Failures are swallowed, so the field keeps its default.
            try { read(); }
            catch { }
        }

        private static void TryWrite(Action write)
        {
            try { write(); }
            catch { }
        }
    }
}
