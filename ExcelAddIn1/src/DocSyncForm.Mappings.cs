/*
 * Turns a worksheet selection into sample-range state and keeps the grid of mapping rows (group,
 * OCR flag, input column, output column, delete button) in step with it. ApplySampleRange or
 * ResetSampleRangeState fills the _sample* fields from BuildSelectionProfile and RangeHasData,
 * then hands off to ApplyHeaderRowFromSample and AutoPopulateMappingRowsFromSampleIfNeeded. Those
 * either rebuild every row or only refresh the input choices. Input combos hold SampleInputColumn
 * items that BuildSampleInputChoices derives from the sample fields, plus header text read from
 * the active sheet. _mappingRows order defines table rows 1..n, and SyncMappingRowLayout reapplies
 * that order. _suppressMappingChangeTracking hides output-text changes made during automatic
 * rebuilds from MarkMappingsAsCustomized.
 */
using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using CysaFen.Core;
using System.Text.Json;
using System.Windows.Forms;
using Cyotek.Windows.Forms;
using Docnet.Core;
using Docnet.Core.Models;
using Excel = Microsoft.Office.Interop.Excel;
using Word = Microsoft.Office.Interop.Word;

namespace ExcelAddIn1
{
    public sealed partial class DocSyncForm : Form
    {
        #region sample range application

        /// <summary>
        /// A null range clears all sample state instead. Otherwise the address is stored in
        /// relative A1 form, for example "B2:D10", and shown as "=B2:D10". The profile's per-column
        /// row sets are copied into new HashSets. The header row is applied before auto-population
        /// because BuildSampleInputChoices reads _headerRowUpDown to label choices.
        /// </summary>
        private void ApplySampleRange(Excel.Application app, Excel.Range range, bool updateDisplayedText)
        {
            if (range == null)
            {
                ResetSampleRangeState(updateDisplayedText, "No data exists within the range selected for matching, please select data to proceed.");
                return;
            }
            _sampleRangeAddress = range.get_Address(false, false, Excel.XlReferenceStyle.xlA1);
            if (updateDisplayedText)
            {
                SetSampleRangeBoxText($"={_sampleRangeAddress}");
            }
            var selection = BuildSelectionProfile(range);
            _sampleFirstRow = selection.FirstRow;
            _sampleLastRow = selection.LastRow;
            _sampleFirstColumn = selection.FirstColumn;
            _sampleLastColumn = selection.LastColumn;
            _sampleColumnCount = selection.ColumnIndexes.Count;
            _sampleSelectedColumns.Clear();
            _sampleSelectedColumns.AddRange(selection.ColumnIndexes);
            _sampleSelectedRowsByColumn.Clear();
            foreach (var kv in selection.SelectedRowsByColumn)
            {
                _sampleSelectedRowsByColumn[kv.Key] = new HashSet<int>(kv.Value);
            }
            _sampleHasData = RangeHasData(app, range, out int nonEmpty);

            if (_sampleHasData)
            {
                // Counts distinct columns, not the bounding width. Areas A1:B3 and D1:D3 give 3
                // columns.
                string msg = _sampleColumnCount > 0 ? $"{_sampleColumnCount} column(s) selected" : "Range selected";
                UpdateSampleStatus(msg, false);
            }
            else
            {
                UpdateSampleStatus("No data exists within the range selected for matching, please select data to proceed.", true);
            }

            ApplyHeaderRowFromSample();
            AutoPopulateMappingRowsFromSampleIfNeeded();
            UpdateNavButtons();
        }

        /// <summary>
        /// Zeroing the bounds and lists makes BuildSampleInputChoices return nothing.
        /// UpdateInputColumnOptions then empties and disables every input combo, but existing
        /// mapping rows are kept.
        /// </summary>
        private void ResetSampleRangeState(bool clearDisplayedText, string statusMessage)
        {
            _sampleRangeAddress = null;
            _sampleFirstRow = _sampleLastRow = _sampleFirstColumn = _sampleLastColumn = _sampleColumnCount = 0;
            _sampleSelectedColumns.Clear();
            _sampleSelectedRowsByColumn.Clear();
            _sampleHasData = false;
            if (clearDisplayedText)
            {
                SetSampleRangeBoxText(string.Empty);
            }
            UpdateSampleStatus(statusMessage, true);
            UpdateInputColumnOptions();
            UpdateNavButtons();
        }

        private void SetSampleRangeBoxText(string text)
        {
            if (_sampleRangeBox == null) return;
            _sampleRangeBox.Text = text ?? string.Empty;
        }

        /// <summary>
        /// Trims the text and drops one leading "=", so "= A1:C5 " becomes "A1:C5". The active
        /// sheet is tried first and the application-level lookup only if that fails. Every lookup
        /// failure is swallowed and yields null, which GetEffectiveSampleRange passes through as
        /// null.
        /// </summary>
        private Excel.Range ResolveSampleRangeFromText(Excel.Application app, string rawText)
        {
            if (app == null || string.IsNullOrWhiteSpace(rawText)) return null;
            string candidate = rawText.Trim();
            if (candidate.StartsWith("=", StringComparison.Ordinal))
                candidate = candidate.Substring(1).Trim();
            if (string.IsNullOrWhiteSpace(candidate)) return null;

            Excel.Range parsed = null;

            try
            {
                var activeSheet = app.ActiveSheet as Excel.Worksheet;
                if (activeSheet != null)
                {
                    try { parsed = activeSheet.get_Range(candidate); } catch { }
                }

                if (parsed == null)
                {
                    try { parsed = app.get_Range(candidate); } catch { }
                }
            }
            catch
            {
                parsed = null;
            }

            return GetEffectiveSampleRange(app, parsed);
        }

        /// <summary>
        /// A selection that spans every row (whole columns) or every column (whole rows) is cut
        /// down to its overlap with UsedRange. Selecting column C while data sits in A1:F20 gives
        /// C1:C20. When there is no overlap, or any COM call throws, the original selection is
        /// returned.
        /// </summary>
        private static Excel.Range GetEffectiveSampleRange(Excel.Application app, Excel.Range selection)
        {
            if (app == null || selection == null) return null;
            try
            {
                var worksheet = selection.Worksheet;
                if (worksheet == null) return selection;

                var selectsEntireSheet =
                    selection.Rows.Count >= worksheet.Rows.Count ||
                    selection.Columns.Count >= worksheet.Columns.Count;
                if (!selectsEntireSheet)
                {
                    return selection;
                }

                var usedRange = worksheet.UsedRange;
                if (usedRange == null) return selection;

                var intersectedRange = app.Intersect(selection, usedRange);
                return intersectedRange ?? selection;
            }
            catch
            {
                return selection;
            }
        }

        /// <summary>
        /// Walks each area so multi-area selections keep their gaps. First/last row and column form
        /// the bounding box, the column list is distinct and ascending (SortedSet), and each column
        /// maps to exactly the rows selected in it. Areas A1:A3 and C2:C4 give rows 1..4, columns
        /// 1..3, column list [1,3], and rows {1:{1,2,3}, 3:{2,3,4}}.
        /// </summary>
        private static SelectionProfile BuildSelectionProfile(Excel.Range selection)
        {
            var columns = new SortedSet<int>();
            var selectedRowsByColumn = new Dictionary<int, HashSet<int>>();
            // int.MaxValue acts as a sentinel so the first area's values win the Math.Min
            // comparisons.
            var firstRow = int.MaxValue;
            var lastRow = 0;
            var firstColumn = int.MaxValue;
            var lastColumn = 0;

            if (selection == null)
            {
                return new SelectionProfile(0, 0, 0, 0, Array.Empty<int>(), selectedRowsByColumn);
            }

            try
            {
                foreach (Excel.Range area in selection.Areas)
                {
                    if (area == null)
                    {
                        continue;
                    }

                    var areaFirstRow = area.Row;
                    var areaLastRow = area.Row + area.Rows.Count - 1;
                    var areaFirstColumn = area.Column;
                    var areaLastColumn = area.Column + area.Columns.Count - 1;

                    firstRow = Math.Min(firstRow, areaFirstRow);
                    lastRow = Math.Max(lastRow, areaLastRow);
                    firstColumn = Math.Min(firstColumn, areaFirstColumn);
                    lastColumn = Math.Max(lastColumn, areaLastColumn);

                    for (var column = areaFirstColumn; column <= areaLastColumn; column++)
                    {
                        columns.Add(column);
                        if (!selectedRowsByColumn.TryGetValue(column, out var selectedRows))
                        {
                            selectedRows = new HashSet<int>();
                            selectedRowsByColumn[column] = selectedRows;
                        }

                        for (var row = areaFirstRow; row <= areaLastRow; row++)
                        {
                            selectedRows.Add(row);
                        }
                    }
                }
            }
            catch
            {
                // If enumerating Areas throws, the range's own Row/Column and Rows/Columns counts
                // are used as a single rectangle.
                firstRow = selection.Row;
                lastRow = selection.Row + selection.Rows.Count - 1;
                firstColumn = selection.Column;
                lastColumn = selection.Column + selection.Columns.Count - 1;

                for (var column = firstColumn; column <= lastColumn; column++)
                {
                    columns.Add(column);
                    if (!selectedRowsByColumn.TryGetValue(column, out var selectedRows))
                    {
                        selectedRows = new HashSet<int>();
                        selectedRowsByColumn[column] = selectedRows;
                    }

                    for (var row = firstRow; row <= lastRow; row++)
                    {
                        selectedRows.Add(row);
                    }
                }
            }

            // No columns yields an all-zero profile, which downstream code treats as no sample.
            return columns.Count == 0
                ? new SelectionProfile(0, 0, 0, 0, Array.Empty<int>(), selectedRowsByColumn)
                : new SelectionProfile(
                    firstRow == int.MaxValue ? 0 : firstRow,
                    lastRow,
                    firstColumn == int.MaxValue ? 0 : firstColumn,
                    lastColumn,
                    columns.ToArray(),
                    selectedRowsByColumn);
        }

        /// <summary>
        /// Uses the worksheet CountA function first, which counts every non-empty cell. If that
        /// call throws, it counts Value2 itself: a multi-cell range gives an array and a single
        /// cell a scalar. In that path, whitespace-only strings do not count as data.
        /// </summary>
        private bool RangeHasData(Excel.Application app, Excel.Range range, out int nonEmptyCount)
        {
            nonEmptyCount = 0;
            if (app == null || range == null) return false;
            try
            {
                double countA = app.WorksheetFunction.CountA(range);
                nonEmptyCount = (int)countA;
                return countA > 0;
            }
            catch
            {
                try
                {
                    var v = range.Value2;
                    if (v is Array arr)
                    {
                        foreach (var item in arr)
                        {
                            if (item != null && !string.IsNullOrWhiteSpace(item.ToString()))
                                nonEmptyCount++;
                        }
                        return nonEmptyCount > 0;
                    }
                    else if (v != null && !string.IsNullOrWhiteSpace(v.ToString()))
                    {
                        nonEmptyCount = 1;
                        return true;
                    }
                }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// The same flag picks both the label colour and the system icon, so warning and normal
        /// states stay visually paired.
        /// </summary>
        private void UpdateSampleStatus(string message, bool warning)
        {
            if (_sampleStatusLabel != null)
            {
                _sampleStatusLabel.Text = message;
                _sampleStatusLabel.ForeColor = warning
                    ? Color.FromArgb(0xB8, 0x86, 0x0B)
                    : Color.FromArgb(0x00, 0x66, 0x44);
            }
            if (_sampleStatusIcon != null)
            {
                _sampleStatusIcon.Image = warning ? SystemIcons.Warning.ToBitmap() : SystemIcons.Information.ToBitmap();
            }
        }

        #endregion

        #region mapping rows & helpers

        /// <summary>
        /// With the header checkbox explicitly unchecked, the header is taken as the row above the
        /// sample: sample row 5 gives header 4, and row 1 stays 1. Otherwise the sample's first row
        /// is the header. The value is clamped to the control's Minimum/Maximum so setting it
        /// cannot throw. Input options are refreshed even when there is no sample.
        /// </summary>
        private void ApplyHeaderRowFromSample()
        {
            if (_headerRowUpDown == null) return;
            if (_sampleFirstRow > 0)
            {
                var desiredHeaderRow = _firstRowHeaderCheckBox?.Checked == false
                    ? Math.Max(1, _sampleFirstRow - 1)
                    : _sampleFirstRow;
                _headerRowUpDown.Value = Math.Min(Math.Max(_headerRowUpDown.Minimum, desiredHeaderRow), _headerRowUpDown.Maximum);
            }
            UpdateInputColumnOptions();
        }

        /// <summary>
        /// The new row's index equals the current row count, so the default input is the first
        /// choice not already used by earlier rows. An unknown groupId falls back to the first
        /// group inside PopulateGroupComboChoices. The preferred group is used only when the combo
        /// ends up with no selection. The OCR flag comes from the argument, else from the group's
        /// effective value.
        /// </summary>
        private void AddMappingRow(string input = null, string output = null, string groupId = null, bool? useOcr = null)
        {
            EnsureDocumentGroupsInitialized();
            var groupCombo = CreateGroupCombo();
            var useOcrCheckBox = CreateUseOcrCheckBox();
            var choices = BuildSampleInputChoices();
            var resolvedInput = !string.IsNullOrWhiteSpace(input)
                ? input
                : GetDefaultInputColumnSelection(_mappingRows.Count, choices);
            var inputCombo = CreateInputColumnCombo();
            var outputBox = CreateOutputColumnCombo();
            PopulateGroupComboChoices(groupCombo, groupId);
            var resolvedGroupId = GetSelectedGroupId(groupCombo) ?? GetPreferredMappingGroupId();
            SetUseOcrCheckBoxValue(useOcrCheckBox, useOcr ?? GetEffectiveUseOcrForGroup(resolvedGroupId));
            PopulateInputComboChoices(inputCombo, choices, resolvedInput);
            if (!string.IsNullOrWhiteSpace(output))
            {
                // Output text is set before any handler is attached, so this initial value never
                // counts as a customisation.
                outputBox.Text = output.Trim();
            }
            var deleteBtn = new Button
            {
                Text = "Delete",
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                MinimumSize = _mappingButtonSize,
                Padding = new Padding(10, 3, 10, 3),
                Margin = new Padding(4),
                Anchor = AnchorStyles.None,
                TextAlign = ContentAlignment.MiddleCenter
            };
            var row = new MappingRow(groupCombo, useOcrCheckBox, inputCombo, outputBox, deleteBtn);

            // The closures capture the row object itself, so the handlers stay correct after other
            // rows are removed and renumbered.
            groupCombo.SelectionChangeCommitted += (s, e) => HandleMappingGroupChanged(row);
            useOcrCheckBox.CheckedChanged += (s, e) => HandleMappingUseOcrChanged(row);

            inputCombo.SelectionChangeCommitted += (s, e) => MarkMappingsAsCustomized();
            outputBox.SelectionChangeCommitted += (s, e) => MarkMappingsAsCustomized();
            outputBox.TextChanged += (s, e) =>
            {
                if (!_suppressMappingChangeTracking)
                {
                    MarkMappingsAsCustomized();
                }
            };

            deleteBtn.Click += (s, e) =>
            {
                MarkMappingsAsCustomized();
                RemoveMappingRow(row);
            };

            // The row is added to the list before the group OCR sync and placement, so it is
            // included in the sync. _mappingRows.Count then equals its table row, with row 0 left
            // for the header.
            _mappingRows.Add(row);
            SyncUseOcrAcrossGroup(resolvedGroupId, useOcrCheckBox.Checked, row);

            _mappingTable.Controls.Add(groupCombo, 0, _mappingRows.Count);
            _mappingTable.Controls.Add(useOcrCheckBox, 1, _mappingRows.Count);
            _mappingTable.Controls.Add(inputCombo, 2, _mappingRows.Count);
            _mappingTable.Controls.Add(outputBox, 3, _mappingRows.Count);
            _mappingTable.Controls.Add(deleteBtn, 4, _mappingRows.Count);
            UpdateUseOcrAvailability(row);
            SyncMappingRowLayout();
        }

        /// <summary>
        /// Rows not in the list are ignored, which guards against repeated delete clicks. Controls
        /// are detached before the row is disposed. Removing the last row adds a blank one, so the
        /// grid always has at least one mapping row.
        /// </summary>
        private void RemoveMappingRow(MappingRow row)
        {
            if (!_mappingRows.Contains(row)) return;
            _mappingTable.Controls.Remove(row.GroupCombo);
            _mappingTable.Controls.Remove(row.UseOcrCheckBox);
            _mappingTable.Controls.Remove(row.InputCombo);
            _mappingTable.Controls.Remove(row.OutputCombo);
            _mappingTable.Controls.Remove(row.DeleteButton);
            _mappingRows.Remove(row);
            row.Dispose();
            SyncMappingRowLayout();
            if (_mappingRows.Count == 0)
            {
                AddMappingRow(groupId: GetPreferredMappingGroupId());
            }
        }

        /// <summary>
        /// Delete button size is the measured text plus 34 by 16 of padding, but at least 86×32.
        /// Text measuring 60×15 gives 94×32.
        /// </summary>
        private Size CalculateMappingButtonSize()
        {
            var font = this.Font ?? SystemFonts.DefaultFont;
            var textSize = TextRenderer.MeasureText(
                "Delete",
                font,
                Size.Empty,
                TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);

            var width = Math.Max(86, textSize.Width + 34);
            var height = Math.Max(32, textSize.Height + 16);
            return new Size(width, height);
        }

        /// <summary>
        /// The add button is square unless its text is wide: side = max(28, height+14), width =
        /// max(side, width+22). Text 8×15 gives side 29 and width 30.
        /// </summary>
        private Size CalculateMappingAddButtonSize()
        {
            var font = this.Font ?? SystemFonts.DefaultFont;
            var textSize = TextRenderer.MeasureText(
                "+",
                font,
                Size.Empty,
                TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);

            var side = Math.Max(28, textSize.Height + 14);
            return new Size(Math.Max(side, textSize.Width + 22), side);
        }

        /// <summary>
        /// The action column fits the wider of the two buttons plus 20, with 104 as the minimum. An
        /// 86-wide button gives 106.
        /// </summary>
        private int GetMappingActionColumnWidth()
        {
            var controlWidth = Math.Max(_mappingButtonSize.Width, _mappingAddButtonSize.Width);
            return Math.Max(104, controlWidth + 20);
        }

        /// <summary>
        /// An editable drop-down with autocomplete over ColumnLetterOptions, so a letter not in the
        /// list can still be typed. Used for the output column.
        /// </summary>
        private ComboBox CreateColumnCombo()
        {
            var combo = new ComboBox
            {
                Dock = DockStyle.Fill,
                DropDownStyle = ComboBoxStyle.DropDown,
                AutoCompleteMode = AutoCompleteMode.SuggestAppend,
                AutoCompleteSource = AutoCompleteSource.ListItems,
                Margin = new Padding(6, 4, 6, 4)
            };
            combo.Items.AddRange(ColumnLetterOptions);
            return combo;
        }

        /// <summary>
        /// DropDownList restricts input to the SampleInputColumn items supplied later, and no typed
        /// text is accepted.
        /// </summary>
        private ComboBox CreateInputColumnCombo()
        {
            return new ComboBox
            {
                Dock = DockStyle.Fill,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Margin = new Padding(6, 4, 6, 4)
            };
        }

        private ComboBox CreateOutputColumnCombo()
        {
            return CreateColumnCombo();
        }

        private ComboBox CreateGroupCombo()
        {
            return new ComboBox
            {
                Dock = DockStyle.Fill,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Margin = new Padding(6, 4, 6, 4)
            };
        }

        private CheckBox CreateUseOcrCheckBox()
        {
            return new CheckBox
            {
                AutoSize = true,
                Anchor = AnchorStyles.None,
                Margin = new Padding(0)
            };
        }

        /// <summary>
        /// Rebuilds each row's group list while keeping its current group, then re-evaluates OCR
        /// availability for that row.
        /// </summary>
        private void PopulateMappingGroupOptions()
        {
            foreach (var row in _mappingRows)
            {
                var selectedGroupId = GetSelectedGroupId(row.GroupCombo);
                PopulateGroupComboChoices(row.GroupCombo, selectedGroupId);
                UpdateUseOcrAvailability(row);
            }
        }

        /// <summary>
        /// Ids match case-insensitively. An unknown or blank id falls back to the preferred group,
        /// then to the first group, and to -1 when there are none. Setting SelectedIndex in code
        /// does not raise SelectionChangeCommitted, so no group-change handling runs here.
        /// </summary>
        private void PopulateGroupComboChoices(ComboBox combo, string selectedGroupId)
        {
            if (combo == null) return;
            EnsureDocumentGroupsInitialized();
            var preferredGroupId = !string.IsNullOrWhiteSpace(selectedGroupId)
                ? selectedGroupId
                : GetPreferredMappingGroupId();

            combo.BeginUpdate();
            try
            {
                combo.Items.Clear();
                foreach (var group in _documentGroups)
                {
                    combo.Items.Add(group);
                }

                var selectedIndex = _documentGroups.FindIndex(group =>
                    string.Equals(group.Id, preferredGroupId, StringComparison.OrdinalIgnoreCase));
                if (selectedIndex < 0)
                {
                    selectedIndex = _documentGroups.Count > 0 ? 0 : -1;
                }

                combo.SelectedIndex = selectedIndex;
            }
            finally
            {
                combo.EndUpdate();
            }
        }

        private string GetSelectedGroupId(ComboBox combo)
        {
            return (combo?.SelectedItem as DocSyncGroupDefinition)?.Id;
        }

        /// <summary>
        /// Priority: the active group if it has selected documents, then the first group with
        /// documents, then the active group, then the first group. Returns null when no groups
        /// exist.
        /// </summary>
        private string GetPreferredMappingGroupId()
        {
            EnsureDocumentGroupsInitialized();

            var activeGroup = GetActiveDocumentGroup();
            if (activeGroup != null && GetSelectedDocumentsForGroup(activeGroup).Count > 0)
            {
                return activeGroup.Id;
            }

            return _documentGroups.FirstOrDefault(group => GetSelectedDocumentsForGroup(group).Count > 0)?.Id
                ?? activeGroup?.Id
                ?? _documentGroups.FirstOrDefault()?.Id;
        }

        /// <summary>
        /// Current letters are read before any combo is cleared, because clearing Items drops
        /// SelectedItem. Rows whose letter is no longer offered get the first choice unused by
        /// earlier rows. Earlier rows are already refreshed when later rows pick, so defaults do
        /// not collide.
        /// </summary>
        private void UpdateInputColumnOptions()
        {
            if (_mappingRows.Count == 0) return;
            var choices = BuildSampleInputChoices();
            var selections = _mappingRows
                .Select(row => GetInputColumnSelection(row.InputCombo))
                .ToList();

            for (var index = 0; index < _mappingRows.Count; index++)
            {
                var selection = selections[index];
                PopulateInputComboChoices(_mappingRows[index].InputCombo, choices, selection);
                if (string.IsNullOrWhiteSpace(GetInputColumnSelection(_mappingRows[index].InputCombo)))
                {
                    var fallbackSelection = GetDefaultInputColumnSelection(index, choices);
                    SetInputComboSelection(_mappingRows[index].InputCombo, fallbackSelection);
                }
            }
        }

        private void PopulateInputComboChoices(ComboBox combo, string selectedColumn)
        {
            if (combo == null) return;
            var choices = BuildSampleInputChoices();
            PopulateInputComboChoices(combo, choices, selectedColumn);
        }

        /// <summary>
        /// An empty choice list leaves the combo disabled with no selection. Otherwise the previous
        /// column is reselected by letter.
        /// </summary>
        private void PopulateInputComboChoices(ComboBox combo, IList<SampleInputColumn> choices, string selectedColumn)
        {
            if (combo == null) return;

            combo.BeginUpdate();
            try
            {
                combo.Items.Clear();
                if (choices.Count > 0)
                {
                    combo.Items.AddRange(choices.Cast<object>().ToArray());
                }

                combo.Enabled = choices.Count > 0;
                SetInputComboSelection(combo, selectedColumn);
            }
            finally
            {
                combo.EndUpdate();
            }
        }

        /// <summary>
        /// Only rows before rowIndex count as used. When every choice is taken, the first one is
        /// reused: choices A,B with rows A,B give A for a third row.
        /// </summary>
        private string GetDefaultInputColumnSelection(int rowIndex, IList<SampleInputColumn> choices)
        {
            if (choices == null || choices.Count == 0) return null;

            var usedSelections = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (var priorIndex = 0; priorIndex < rowIndex && priorIndex < _mappingRows.Count; priorIndex++)
            {
                var priorSelection = GetInputColumnSelection(_mappingRows[priorIndex].InputCombo);
                if (!string.IsNullOrWhiteSpace(priorSelection))
                {
                    usedSelections.Add(priorSelection);
                }
            }

            foreach (var choice in choices)
            {
                if (!usedSelections.Contains(choice.ColumnLetter))
                {
                    return choice.ColumnLetter;
                }
            }

            return choices[0].ColumnLetter;
        }

        /// <summary>
        /// The explicit column list wins. Otherwise a contiguous run is built from the bounds:
        /// first 2, last 4 gives columns 2,3,4, and first 0 gives none. Header text is read from
        /// the active sheet at the header row and shown as "C - Amount". A column falls back to the
        /// bare letter when the option is off or the cell is blank.
        /// </summary>
        private List<SampleInputColumn> BuildSampleInputChoices()
        {
            var choices = new List<SampleInputColumn>();
            var selectedColumns = _sampleSelectedColumns.Count > 0
                ? _sampleSelectedColumns
                : Enumerable.Range(_sampleFirstColumn, _sampleFirstColumn > 0 ? Math.Max(0, _sampleLastColumn - _sampleFirstColumn + 1) : 0).ToList();
            if (selectedColumns.Count == 0)
            {
                return choices;
            }

            var headerRow = _headerRowUpDown != null ? (int)_headerRowUpDown.Value : 0;
            var showHeaderText = _firstRowHeaderCheckBox != null && _firstRowHeaderCheckBox.Checked && headerRow > 0;
            var worksheet = Globals.ThisAddIn?.Application?.ActiveSheet as Excel.Worksheet;

            foreach (var columnIndex in selectedColumns)
            {
                var columnLetter = ConvertColumnIndexToName(columnIndex);
                var displayText = columnLetter;
                if (showHeaderText && worksheet != null)
                {
                    var normalizedHeader = NormalizeHeaderDisplayText(GetCellText(worksheet, headerRow, columnIndex));
                    if (!string.IsNullOrWhiteSpace(normalizedHeader))
                    {
                        displayText = $"{columnLetter} - {normalizedHeader}";
                    }
                }

                choices.Add(new SampleInputColumn(columnLetter, displayText));
            }

            return choices;
        }

        /// <summary>
        /// Collapses every run of spaces, tabs and line breaks to one space, so "Net\r\n  Amount"
        /// becomes "Net Amount".
        /// </summary>
        private static string NormalizeHeaderDisplayText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            return string.Join(
                " ",
                text.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)).Trim();
        }

        private static string GetInputColumnSelection(ComboBox combo)
        {
            return (combo?.SelectedItem as SampleInputColumn)?.ColumnLetter;
        }

        /// <summary>
        /// Selection is cleared first, so an unmatched or blank letter leaves nothing selected.
        /// Display text such as "c - Amount" also matches, because ExtractColumnLetter reduces it
        /// to "C".
        /// </summary>
        private static void SetInputComboSelection(ComboBox combo, string columnLetter)
        {
            if (combo == null) return;
            var normalized = ExtractColumnLetter(columnLetter);
            combo.SelectedIndex = -1;
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return;
            }

            for (var index = 0; index < combo.Items.Count; index++)
            {
                if (combo.Items[index] is SampleInputColumn choice &&
                    string.Equals(choice.ColumnLetter, normalized, StringComparison.OrdinalIgnoreCase))
                {
                    combo.SelectedIndex = index;
                    return;
                }
            }
        }

        /// <summary>
        /// Keeps the text before the first " - " and upper-cases it: " c - Amount " gives "C", and
        /// "aa" gives "AA". Null or blank input gives null.
        /// </summary>
        private static string ExtractColumnLetter(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            var normalized = value.Trim();
            var delimiterIndex = normalized.IndexOf(" - ", StringComparison.Ordinal);
            if (delimiterIndex > 0)
            {
                normalized = normalized.Substring(0, delimiterIndex);
            }

            return normalized.Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Table row 0 stays the header. Each mapping row is reassigned to its list position plus
        /// one, which closes gaps left by removals, and RowCount ends at rows + 1.
        /// </summary>
        private void SyncMappingRowLayout()
        {
            _mappingTable.SuspendLayout();
            _mappingTable.RowStyles.Clear();
            _mappingTable.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var rowIndex = 1;
            foreach (var row in _mappingRows)
            {
                _mappingTable.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                _mappingTable.SetRow(row.GroupCombo, rowIndex);
                _mappingTable.SetRow(row.UseOcrCheckBox, rowIndex);
                _mappingTable.SetRow(row.InputCombo, rowIndex);
                _mappingTable.SetRow(row.OutputCombo, rowIndex);
                _mappingTable.SetRow(row.DeleteButton, rowIndex);
                rowIndex++;
            }

            _mappingTable.RowCount = rowIndex;
            _mappingTable.ResumeLayout();
        }

        /// <summary>
        /// Unlike RemoveMappingRow, this leaves the grid empty with no placeholder row, so callers
        /// add rows themselves afterwards.
        /// </summary>
        private void ClearMappingRows()
        {
            foreach (var row in _mappingRows.ToList())
            {
                _mappingTable.Controls.Remove(row.GroupCombo);
                _mappingTable.Controls.Remove(row.UseOcrCheckBox);
                _mappingTable.Controls.Remove(row.InputCombo);
                _mappingTable.Controls.Remove(row.OutputCombo);
                _mappingTable.Controls.Remove(row.DeleteButton);
                row.Dispose();
            }
            _mappingRows.Clear();
            SyncMappingRowLayout();
        }

        private void AutoPopulateMappingRowsFromSampleIfNeeded(bool force = false)
        {
            if (_mappingTable == null) return;
            var choices = BuildSampleInputChoices();
            var signature = BuildSampleColumnSignature(choices);
            var shouldRepopulate = force ||
                (_mappingRowsAutoGenerated && !string.Equals(_autoGeneratedMappingSignature, signature, StringComparison.OrdinalIgnoreCase)) ||
                (_mappingRows.Count == 1 && choices.Count > 1 && IsLikelyAutoGeneratedMappingRow(_mappingRows[0]));

            if (!shouldRepopulate)
            {
                UpdateInputColumnOptions();
                return;
            }

            // Set before clearing so output-text changes in the new rows are not tracked. The
            // finally block resets it even if row creation throws.
            _suppressMappingChangeTracking = true;
            try
            {
                ClearMappingRows();
                if (choices.Count == 0)
                {
                    AddMappingRow(groupId: GetPreferredMappingGroupId());
                }
                else
                {
                    foreach (var choice in choices)
                    {
                        // Passing the letter explicitly overrides the first-unused default, so the
                        // rows follow the choice order exactly.
                        AddMappingRow(choice.ColumnLetter, groupId: GetPreferredMappingGroupId());
                    }
                }

                _mappingRowsAutoGenerated = true;
                _autoGeneratedMappingSignature = signature;
            }
            finally
            {
                _suppressMappingChangeTracking = false;
            }
        }

        /// <summary>
        /// An order-sensitive, upper-cased letter list such as "B|C|D". No choices gives an empty
        /// string.
        /// </summary>
        private static string BuildSampleColumnSignature(IList<SampleInputColumn> choices)
        {
            if (choices == null || choices.Count == 0)
            {
                return string.Empty;
            }

            return string.Join("|", choices.Select(choice => (choice?.ColumnLetter ?? string.Empty).Trim().ToUpperInvariant()));
        }

        /// <summary>
        /// Treats a row as untouched when it is null, has no input or output letter, or maps a
        /// column to itself. Input C with output "C" counts, as does output text "c - x".
        /// </summary>
        private static bool IsLikelyAutoGeneratedMappingRow(MappingRow row)
        {
            if (row == null) return true;
            var inputLetter = GetInputColumnSelection(row.InputCombo);
            var outputLetter = ExtractColumnLetter(row.OutputCombo?.Text);
            return string.IsNullOrWhiteSpace(outputLetter) ||
                string.IsNullOrWhiteSpace(inputLetter) ||
                string.Equals(outputLetter, inputLetter, StringComparison.OrdinalIgnoreCase);
        }

        #endregion
    }
}
