/*
 * Matches each worksheet row value against the OCR text of loaded documents, lets the user review
 * the candidates, and writes the chosen match into a cell with a link, a fill colour and a
 * document highlight. FindTopMatches walks every document page through CollectMatchesForValue.
 * That method scores single OCR elements and merged runs of neighbouring elements from
 * EnumerateCandidateElements, fills in match details, and removes duplicates. PromptForCandidate
 * shows the picker, updates the shared _rememberedChoices and _ignoredCandidates, and lets
 * PreviewCandidate highlight candidates in the viewer. WriteMatchToCell and WriteNoMatchToCell
 * always clear the cell through ClearCellLink first, so rewriting a cell replaces its earlier link
 * and highlight instead of stacking another.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Cyotek.Windows.Forms;
using Microsoft.Office.Interop.Excel;
using CysaFen.Core;
using Application = System.Windows.Forms.Application;
using Rectangle = System.Drawing.Rectangle;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelAddIn1
{
    public sealed partial class DocSyncForm : Form
    {
        private MatchingOptions BuildMatchingOptions()
        {
            // The up-down controls hold percentages, so dividing by 100 gives fractions; for
            // example, 5 becomes 0.05.
            var tolerancePercent = (double)_numericToleranceUpDown.Value / 100d;
            var thresholdPercent = (double)_confidenceThresholdUpDown.Value / 100d;
            // A checkbox that has not been created counts as unchecked.
            var autoChooseBestCandidate = _autoChooseBestCandidateCheckBox != null && _autoChooseBestCandidateCheckBox.Checked;

            // Tolerance is floored at 0 and the threshold is clamped to 0.30–0.99, so 25% becomes
            // 0.30 and 100% becomes 0.99. With auto-choose on, only one candidate is kept,
            // whatever the up-down control says.
            return new MatchingOptions
            {
                UseFuzzyMatching = _fuzzyMatchCheckBox.Checked,
                AllowPartialMatches = _partialMatchCheckBox.Checked,
                NumericToleranceFraction = Math.Max(0d, tolerancePercent),
                ConfidenceThreshold = Math.Min(Math.Max(thresholdPercent, 0.30d), 0.99d),
                MaxReviewCandidates = autoChooseBestCandidate ? 1 : (int)_maxReviewCandidatesUpDown.Value,
                AutoChooseBestCandidate = autoChooseBestCandidate
            };
        }

        /// <summary>
        /// Keeps the max-candidates control in step with BuildMatchingOptions, which ignores that
        /// control while auto-choose is checked.
        /// </summary>
        private void UpdateCandidateReviewControls()
        {
            if (_maxReviewCandidatesUpDown == null)
            {
                return;
            }

            var autoChooseBestCandidate = _autoChooseBestCandidateCheckBox != null && _autoChooseBestCandidateCheckBox.Checked;
            _maxReviewCandidatesUpDown.Enabled = !autoChooseBestCandidate;
        }

        private void SetMatchingOptionsExpanded(bool expanded)
        {
            _matchingOptionsExpanded = expanded;

            if (_matchingOptionsToggleButton != null)
            {
                _matchingOptionsToggleButton.Text = expanded ? "- Matching options" : "+ Matching options";
            }

            if (_matchingOptionsContentPanel != null)
            {
                _matchingOptionsContentPanel.Visible = expanded;
            }

            // Only while step 3 is showing, the card is laid out again and the host's scroll area
            // is set to the card's new preferred size, so the expanded panel can be scrolled into
            // view.
            if (_activeStep == 3 && _contentHost != null && _step3Card != null)
            {
                _step3Card.PerformLayout();
                _contentHost.AutoScrollMinSize = _step3Card.PreferredSize;
            }
        }

        /// <summary>
        /// Writes the match text, then creates the cell link, colours the cell and records a
        /// highlight on the source document. Nothing is written when the match has no document.
        /// </summary>
        private void WriteMatchToCell(Worksheet worksheet, int row, int columnIndex, MatchCandidate match)
        {
            if (worksheet == null || match?.Document == null)
            {
                return;
            }

            var targetRange = worksheet.Cells[row, columnIndex] as Excel.Range;
            if (targetRange == null)
            {
                return;
            }

            // The cell is cleared first so that the value, link, fill, comment, hyperlinks and
            // highlights from an earlier write do not survive.
            ClearCellLink(worksheet, row, columnIndex, clearValue: true);

            // The text falls back in order: OutputText, then MatchedText, then the element's own
            // text, then an empty string.
            var textToWrite = match.OutputText;
            if (string.IsNullOrWhiteSpace(textToWrite))
            {
                textToWrite = match.MatchedText;
            }

            if (string.IsNullOrWhiteSpace(textToWrite))
            {
                textToWrite = match.Element?.Text;
            }

            if (string.IsNullOrWhiteSpace(textToWrite))
            {
                textToWrite = string.Empty;
            }

            ExcelService.WriteSnipValue(targetRange, textToWrite);

            // An element without a box gives a zero-sized rectangle, so a 50x18 box at the origin
            // is used to keep the link area non-empty.
            var matchRect = DeriveRectangle(match.Element);
            if (matchRect.Width <= 0 || matchRect.Height <= 0)
            {
                matchRect = new Rectangle(0, 0, 50, 18);
            }

            var color = SnipColors.Text;
            var sourceIdentifier = match.Document.OriginalPath ?? match.Document.DisplayName;

            var finalRect = matchRect;
            // When PopulateMatchDetails found the source text inside the element, the link narrows
            // to that substring's box. If no partial box comes back, the whole element box stays.
            if (match.MatchStartIndex.HasValue)
            {
                if (match.MatchLength.HasValue)
                {
                    var partialRect = match.Element?.GetPartialBoundingBox(match.MatchStartIndex.Value, match.MatchLength.Value);
                    if (partialRect.HasValue)
                    {
                        finalRect = partialRect.Value;
                    }
                }
            }

            var noteBuilder = new System.Text.StringBuilder();
            // A zero Confidence falls back to Score. P1 prints one decimal as a percentage, so
            // 0.876 shows as about 87.6%.
            var displayConfidence = match.Confidence > 0d ? match.Confidence : match.Score;
            noteBuilder.Append($"Confidence: {displayConfidence:P1}");
            if (!string.IsNullOrWhiteSpace(match.Explanation))
            {
                noteBuilder.Append($" ({match.Explanation.Trim()})");
            }

            if (!string.IsNullOrWhiteSpace(match.SourceValueText))
            {
                noteBuilder.Append(Environment.NewLine + $"Source value: \"{match.SourceValueText}\"");
            }

            if (!string.IsNullOrWhiteSpace(match.MatchedText))
            {
                noteBuilder.Append(Environment.NewLine + $"Matched text: \"{match.MatchedText}\"");
            }

            var noteString = noteBuilder.ToString();

            // Page indexes below 1 are raised to 1, so a link never points at page 0.
            var pageForLink = Math.Max(1, match.PageIndex);
            var link = _excelService.AddOrUpdateCellLink(
                targetRange,
                finalRect,
                color,
                pageForLink,
                sourceIdentifier,
                noteString);

            // Without a link, the written text stays in the cell but gets no colour and no
            // highlight.
            if (link == null)
            {
                return;
            }

            _excelService.ApplySnipCellColor(targetRange, color);

            var workbookPath = GetWorkbookPath(worksheet);
            var worksheetName = worksheet?.Name ?? string.Empty;
            string cellAddress = null;
            try
            {
                // Passing false, false gives a relative address such as "B4" rather than "$B$4",
                // the same form that highlight lookups compare against. If this fails, the address
                // stays null and no highlight is recorded.
                cellAddress = targetRange.Address[false, false, XlReferenceStyle.xlA1];
            }
            catch
            {
                // ignored
            }

            if (!string.IsNullOrWhiteSpace(cellAddress))
            {
                // Removes any highlight still tied to this cell in any document before adding the
                // single new one.
                RemoveHighlightsForCell(workbookPath, worksheetName, cellAddress);

                match.Document.Highlights.Add(new HighlightEntry
                {
                    Page = pageForLink,
                    Rect = finalRect,
                    Color = color,
                    WorkbookPath = workbookPath,
                    WorksheetName = worksheetName,
                    CellAddress = cellAddress,
                    SnipId = link.SnipId,
                    AnchorName = link.AnchorName ?? CysaFenCellLinkService.BuildAnchorName(link.SnipId),
                    Note = noteString,
                    SnipEndpoint = link.SnipEndpoint
                });

                // Repaints the viewer so the new highlight shows at once.
                _viewer?.Invalidate();
            }
        }

        /// <summary>
        /// Clears the cell and its link state, then writes a visible placeholder so unmatched rows
        /// stand out.
        /// </summary>
        private void WriteNoMatchToCell(Worksheet worksheet, int row, int columnIndex)
        {
            var targetRange = worksheet.Cells[row, columnIndex] as Excel.Range;
            if (targetRange == null)
            {
                return;
            }

            ClearCellLink(worksheet, row, columnIndex, clearValue: true);

            targetRange.Value2 = "[No match]";
        }

        /// <summary>
        /// Each cleanup step has its own try, so one failing Excel call does not stop the rest.
        /// With clearValue false, only the decorations are removed and the cell text is kept.
        /// </summary>
        private void ClearCellLink(Worksheet worksheet, int row, int columnIndex, bool clearValue)
        {
            var range = worksheet.Cells[row, columnIndex] as Excel.Range;
            if (range == null)
            {
                return;
            }

            if (clearValue)
            {
                try
                {
                    range.Value2 = string.Empty;
                }
                catch
                {
                    // ignored
                }
            }

            try
            {
                // Removes the link record for this cell together with its anchor.
                CysaFenCellLinkService.Instance.RemoveByCell(range, deleteAnchor: true);
            }
            catch
            {
                // ignored
            }

            try
            {
                // xlColorIndexNone removes the fill set by ApplySnipCellColor.
                range.Interior.ColorIndex = XlColorIndex.xlColorIndexNone;
            }
            catch
            {
                // ignored
            }

            try
            {
                if (range.Comment != null)
                {
                    range.Comment.Delete();
                }
            }
            catch
            {
                // ignored
            }

            try
            {
                if (range.Hyperlinks != null && range.Hyperlinks.Count > 0)
                {
                    range.Hyperlinks.Delete();
                }
            }
            catch
            {
                // ignored
            }

            // Highlights are keyed by workbook path, sheet name and A1 address, which are rebuilt
            // here the same way WriteMatchToCell builds them.
            var workbookPath = GetWorkbookPath(worksheet);
            var worksheetName = worksheet?.Name ?? string.Empty;
            string cellAddress = null;
            try
            {
                cellAddress = range.Address[false, false, XlReferenceStyle.xlA1];
            }
            catch
            {
                // ignored
            }

            if (!string.IsNullOrWhiteSpace(cellAddress))
            {
                RemoveHighlightsForCell(workbookPath, worksheetName, cellAddress);
            }
        }

        /// <summary>
        /// Scans every loaded document and removes each highlight whose workbook, sheet and cell
        /// match, ignoring case. The inner loop runs backwards so RemoveAt does not shift entries
        /// that have not been checked yet.
        /// </summary>
        private void RemoveHighlightsForCell(string workbookPath, string worksheetName, string cellAddress)
        {
            if (_documentManager == null || string.IsNullOrWhiteSpace(cellAddress))
            {
                return;
            }

            // Both sides go through NormalizeWorkbookPath, so a relative path and its absolute
            // form compare as equal.
            var normalizedWorkbook = NormalizeWorkbookPath(workbookPath);
            var normalizedWorksheet = worksheetName ?? string.Empty;
            var normalizedAddress = cellAddress ?? string.Empty;

            for (int i = 0; i < _documentManager.Count; i++)
            {
                var entry = _documentManager.GetDocument(i);
                if (entry?.Highlights == null || entry.Highlights.Count == 0)
                {
                    continue;
                }

                for (int idx = entry.Highlights.Count - 1; idx >= 0; idx--)
                {
                    var highlight = entry.Highlights[idx];
                    if (highlight == null)
                    {
                        continue;
                    }

                    var highlightWorkbook = NormalizeWorkbookPath(highlight.WorkbookPath);
                    var highlightWorksheet = highlight.WorksheetName ?? string.Empty;
                    var highlightCell = highlight.CellAddress ?? string.Empty;

                    if (StringsEqual(highlightWorkbook, normalizedWorkbook) &&
                        StringsEqual(highlightWorksheet, normalizedWorksheet) &&
                        StringsEqual(highlightCell, normalizedAddress))
                    {
                        entry.Highlights.RemoveAt(idx);
                    }
                }
            }
        }

        /// <summary>
        /// Turns a path into its full form so different spellings compare equal. A blank path gives
        /// an empty string, and a path that GetFullPath rejects is returned trimmed.
        /// </summary>
        private static string NormalizeWorkbookPath(string path)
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

        /// <summary>
        /// Treats null and empty as equal and ignores case.
        /// </summary>
        private static bool StringsEqual(string a, string b)
        {
            return string.Equals(a ?? string.Empty, b ?? string.Empty, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Uses the workbook's full path, or its bare name when the full path is blank (as it is
        /// for a workbook that has not been saved). Any Excel error gives an empty string.
        /// </summary>
        private static string GetWorkbookPath(Worksheet worksheet)
        {
            if (worksheet == null)
            {
                return string.Empty;
            }

            try
            {
                var workbook = worksheet.Parent as Excel.Workbook;
                var path = workbook?.FullName;
                if (string.IsNullOrWhiteSpace(path))
                {
                    path = workbook?.Name;
                }

                return path ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Collects candidates from every page of every document with OCR data. It keeps those at
        /// or above the threshold that the user has not ignored, and returns at most maxResults of
        /// them, never fewer than one slot.
        /// </summary>
        private List<MatchCandidate> FindTopMatches(RowValue value, List<DocumentEntry> documents, MatchingOptions options, int maxResults)
        {
            var ranked = new List<MatchCandidate>();
            if (value == null || documents == null || documents.Count == 0)
            {
                return ranked;
            }

            foreach (var document in documents)
            {
                if (document?.PageOcrData == null || document.PageOcrData.Count == 0)
                {
                    continue;
                }

                // ToArray copies the page entries before the loop, so the page dictionary itself
                // is not being enumerated while the pages are scored.
                foreach (var kvp in document.PageOcrData.ToArray())
                {
                    ranked.AddRange(CollectMatchesForValue(document, kvp.Key, kvp.Value, value, options));
                }
            }

            if (ranked.Count == 0)
            {
                return ranked;
            }

            // Ties on score go to the better source (embedded, then pdf, then other, then image),
            // then to the lower page. For example, a pdf hit on page 3 and an image hit on page 1,
            // both scoring 0.9, come out with the pdf hit first.
            ranked = ranked
                .Where(r => r.Score >= options.ConfidenceThreshold && !_ignoredCandidates.Contains(CandidateKey(r)))
                .OrderByDescending(r => r.Score)
                .ThenBy(r => GetMatchSourcePriority(r.Element))
                .ThenBy(r => r.PageIndex)
                .Take(Math.Max(1, maxResults))
                .ToList();

            return ranked;
        }

        /// <summary>
        /// OK returns the pick and may remember it under the normalized source value or add it to
        /// the ignored set. Ignore sets skipped and returns null. Any other result throws
        /// OperationCanceledException to end the whole review. The finally block saves the window
        /// position and removes the preview highlight on every path, including the throw.
        /// </summary>
        private MatchCandidate PromptForCandidate(string sourceValue, List<MatchCandidate> candidates, out bool skipped)
        {
            skipped = false;
            if (candidates == null || candidates.Count == 0)
            {
                return null;
            }

            using (var picker = new CandidateSelectionForm(sourceValue, candidates, _viewer, PreviewCandidate, _lastCandidatePickerLocation))
            {
                try
                {
                    var dialogResult = ShowCandidatePicker(picker);

                    if (dialogResult == DialogResult.OK && picker.SelectedCandidate != null)
                    {
                        if (picker.RememberChoice && picker.SelectedCandidate != null)
                        {
                            var normalized = NormalizeSourceValue(sourceValue);
                            _rememberedChoices[normalized] = new MatchChoice(CandidateKey(picker.SelectedCandidate));
                        }

                        if (picker.IgnoreSelected && picker.SelectedCandidate != null)
                        {
                            _ignoredCandidates.Add(CandidateKey(picker.SelectedCandidate));
                        }

                        return picker.SelectedCandidate;
                    }

                    if (dialogResult == DialogResult.Ignore)
                    {
                        if (picker.SelectedCandidate != null && picker.IgnoreSelected)
                        {
                            _ignoredCandidates.Add(CandidateKey(picker.SelectedCandidate));
                        }

                        skipped = true;
                        return null;
                    }

                    throw new OperationCanceledException("Doc Sync candidate review was cancelled.");
                }
                finally
                {
                    if (picker.LastWindowLocation.HasValue)
                    {
                        _lastCandidatePickerLocation = picker.LastWindowLocation;
                    }

                    ClearCandidatePreviewHighlight();
                }
            }
        }

        /// <summary>
        /// In docked mode the picker is shown modally. Otherwise it is shown modeless, owned by
        /// this form, and messages are pumped with DoEvents every 15 ms until it closes. The caller
        /// still waits, but other windows keep responding. Either way the answer comes from
        /// SelectionResult.
        /// </summary>
        private DialogResult ShowCandidatePicker(CandidateSelectionForm picker)
        {
            if (picker == null)
            {
                return DialogResult.None;
            }

            if (_isDockedMode)
            {
                picker.ShowDialog();
                return picker.SelectionResult;
            }

            picker.Show(this);

            while (!picker.IsDisposed && picker.Visible)
            {
                Application.DoEvents();
                if (picker.IsDisposed || !picker.Visible)
                {
                    break;
                }

                Thread.Sleep(15);
            }

            return picker.SelectionResult;
        }

        /// <summary>
        /// Scores each candidate element on one page with the scorer that fits the value type:
        /// number, date, or text for anything else. Elements scoring zero or less are dropped,
        /// Confidence starts equal to Score, and the survivors are deduplicated.
        /// </summary>
        private List<MatchCandidate> CollectMatchesForValue(DocumentEntry doc, int pageIndex, OcrData ocr, RowValue value, MatchingOptions options)
        {
            var results = new List<MatchCandidate>();
            if (doc == null || ocr?.TextElements == null || ocr.TextElements.Count == 0)
            {
                return results;
            }

            foreach (var element in EnumerateCandidateElements(ocr.TextElements, value))
            {
                MatchScore score;
                switch (value.Type)
                {
                    case RowValueType.Number:
                        score = ScoreNumericMatch(element?.Text, value, options);
                        break;
                    case RowValueType.Date:
                        score = ScoreDateMatch(element?.Text, value, options);
                        break;
                    default:
                        score = ScoreTextMatch(element?.Text, value, options);
                        break;
                }

                if (score.Score <= 0)
                {
                    continue;
                }

                var candidate = new MatchCandidate
                {
                    Document = doc,
                    PageIndex = pageIndex,
                    Element = element,
                    Score = score.Score,
                    Confidence = score.Score,
                    Explanation = score.Explanation,
                    SourceValueText = value?.RawText,
                    SourceNumericValue = value?.NumericValue
                };

                PopulateMatchDetails(candidate);

                results.Add(candidate);
            }

            return DeduplicateMatchCandidates(results);
        }

        /// <summary>
        /// Float bounds are truncated to whole pixels and width and height are kept at least 1. For
        /// example, minX 10.7 and maxX 10.9 give X 10 and width 1. A missing box gives a zero
        /// rectangle, which callers replace with a default size.
        /// </summary>
        private static Rectangle DeriveRectangle(TextElement element)
        {
            if (element?.Bbox == null)
            {
                return new Rectangle(0, 0, 0, 0);
            }

            var bounds = element.Bbox.GetBounds();
            return new Rectangle((int)bounds.minX, (int)bounds.minY, Math.Max(1, (int)(bounds.maxX - bounds.minX)), Math.Max(1, (int)(bounds.maxY - bounds.minY)));
        }

        /// <summary>
        /// A lazy iterator that first yields each single element with text and a box, then merged
        /// runs of adjacent elements. The shared seen set stops a merged element from repeating an
        /// identical single one.
        /// </summary>
        private IEnumerable<TextElement> EnumerateCandidateElements(IReadOnlyList<TextElement> elements, RowValue value)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var filtered = elements?
                .Where(element => element?.Bbox != null && !string.IsNullOrWhiteSpace(element.Text))
                .ToList() ?? new List<TextElement>();

            foreach (var element in filtered)
            {
                if (!TryRegisterCandidateElement(seen, element))
                {
                    continue;
                }

                yield return element;
            }

            if (!ShouldGenerateCombinedCandidates(value))
            {
                yield break;
            }

            if (filtered.Count < 2)
            {
                yield break;
            }

            // Orders elements top to bottom, then left to right, so each run starts at a nearby
            // neighbour.
            var ordered = filtered
                .OrderBy(element => element.Bbox.GetBounds().minY)
                .ThenBy(element => element.Bbox.GetBounds().minX)
                .ToList();

            // A run may hold up to the value's word count plus two elements, clamped to 2–8; with
            // no words the limit is 4. So "Total amount due" (3 words) allows 5, and 7 words allow
            // 8.
            var wordCount = value?.NormalizedText?.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Length ?? 0;
            var maxElementsToJoin = Math.Max(2, Math.Min(8, wordCount > 0 ? wordCount + 2 : 4));
            // From each start, the run grows one element at a time and every prefix of two or more
            // is yielded. The run stops at the first element that cannot join the one before it.
            for (var start = 0; start < ordered.Count; start++)
            {
                var parts = new List<TextElement>();
                for (var i = start; i < ordered.Count && i < start + maxElementsToJoin; i++)
                {
                    var element = ordered[i];
                    if (element == null)
                    {
                        continue;
                    }

                    if (parts.Count > 0 && !CanCombineElements(parts[parts.Count - 1], element))
                    {
                        break;
                    }

                    parts.Add(element);
                    if (parts.Count < 2)
                    {
                        continue;
                    }

                    var synthetic = CreateSyntheticElement(parts);
                    if (TryRegisterCandidateElement(seen, synthetic))
                    {
                        yield return synthetic;
                    }
                }
            }
        }

        /// <summary>
        /// Merged runs are needed for numbers, dates and any non-text type. For text they are
        /// needed only when the normalized value has a space or the raw value has a
        /// non-alphanumeric character. So "INV-204" qualifies and "Invoice" does not.
        /// </summary>
        private static bool ShouldGenerateCombinedCandidates(RowValue value)
        {
            if (value == null)
            {
                return false;
            }

            if (value.Type != RowValueType.Text)
            {
                return true;
            }

            if (!string.IsNullOrWhiteSpace(value.NormalizedText) && value.NormalizedText.IndexOf(' ') >= 0)
            {
                return true;
            }

            if (!string.IsNullOrWhiteSpace(value.RawText))
            {
                return value.RawText.Any(ch => !char.IsLetterOrDigit(ch));
            }

            return false;
        }

        /// <summary>
        /// Registers an element in the seen set. It returns true only for a non-blank key that has
        /// not been seen before.
        /// </summary>
        private static bool TryRegisterCandidateElement(HashSet<string> seen, TextElement element)
        {
            if (seen == null || element?.Bbox == null)
            {
                return false;
            }

            var key = BuildCandidateElementKey(element);
            return !string.IsNullOrWhiteSpace(key) && seen.Add(key);
        }

        /// <summary>
        /// The key combines the type, normalized text and whole-pixel box, so identical text at the
        /// same spot counts once.
        /// </summary>
        private static string BuildCandidateElementKey(TextElement element)
        {
            if (element?.Bbox == null)
            {
                return string.Empty;
            }

            var rect = DeriveRectangle(element);
            var normalizedText = NormalizeText(element.Text);
            var normalizedType = (element.Type ?? string.Empty).Trim();
            return $"{normalizedType}|{normalizedText}|{rect.X},{rect.Y},{rect.Width},{rect.Height}";
        }

        /// <summary>
        /// Two elements may join when their types agree (if both have one) and their vertical
        /// overlap is at least half the smaller height. The gap to the right element must be at
        /// most max(12, 2.75 × that height), and the right element must not lie far to the left.
        /// For heights 10 and 12, the overlap must be at least 5 and the gap at most 27.5.
        /// Overlapping boxes, with a negative gap, are allowed.
        /// </summary>
        private static bool CanCombineElements(TextElement left, TextElement right)
        {
            if (left?.Bbox == null || right?.Bbox == null)
            {
                return false;
            }

            var leftType = (left.Type ?? string.Empty).Trim();
            var rightType = (right.Type ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(leftType) && !string.IsNullOrWhiteSpace(rightType) &&
                !leftType.Equals(rightType, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var (left_minX, left_maxX, left_minY, left_maxY) = left.Bbox.GetBounds();
            var (right_minX, right_maxX, right_minY, right_maxY) = right.Bbox.GetBounds();

            var leftHeight = Math.Max(1f, left_maxY - left_minY);
            var rightHeight = Math.Max(1f, right_maxY - right_minY);
            var minHeight = Math.Min(leftHeight, rightHeight);

            var verticalOverlap = Math.Max(0f, Math.Min(left_maxY, right_maxY) - Math.Max(left_minY, right_minY));
            if (verticalOverlap < minHeight * 0.5f)
            {
                return false;
            }

            var horizontalGap = right_minX - left_maxX;
            var maxGap = Math.Max(12f, minHeight * 2.75f);
            if (horizontalGap > maxGap)
            {
                return false;
            }

            // Rejects a right element whose right edge ends more than max(6, minHeight) to the
            // left of the left element's left edge.
            if (right_maxX < left_minX - Math.Max(6f, minHeight))
            {
                return false;
            }

            return true;
        }

        private static TextElement CreateSyntheticElement(IReadOnlyList<TextElement> elements)
        {
            if (elements == null || elements.Count < 2)
            {
                return null;
            }

            // Parts are re-sorted by left edge, so the joined text follows the left-to-right order
            // of the run on its line.
            var ordered = elements
                .Where(el => el?.Bbox != null)
                .OrderBy(el => el.Bbox.GetBounds().minX)
                .ToList();

            if (ordered.Count < 2)
            {
                return null;
            }

            // Starting at the opposite extremes lets the first element set every bound.
            float minX = float.MaxValue;
            float minY = float.MaxValue;
            float maxX = float.MinValue;
            float maxY = float.MinValue;
            var combinedText = string.Empty;

            foreach (var element in ordered)
            {
                var (left, right, top, bottom) = element.Bbox.GetBounds();

                minX = Math.Min(minX, left);
                minY = Math.Min(minY, top);
                maxX = Math.Max(maxX, right);
                maxY = Math.Max(maxY, bottom);

                combinedText = AppendCombinedText(combinedText, element.Text);
            }

            if (string.IsNullOrWhiteSpace(combinedText))
            {
                return null;
            }

            var confidence = ordered.Average(el => el.Confidence);

            // The box is the union of the parts, written as corners clockwise from top-left.
            // Confidence is the parts' average, and the type is taken from the leftmost part.
            return new TextElement
            {
                Text = combinedText.Trim(),
                Bbox = new BoundingBox
                {
                    X1 = minX,
                    Y1 = minY,
                    X2 = maxX,
                    Y2 = minY,
                    X3 = maxX,
                    Y3 = maxY,
                    X4 = minX,
                    Y4 = maxY
                },
                Confidence = confidence,
                Type = ordered[0].Type
            };
        }

        /// <summary>
        /// Joins two fragments with one space, unless either touching character is punctuation. So
        /// "Total" + "Due" gives "Total Due", while "INV" + "-" + "204" gives "INV-204".
        /// </summary>
        private static string AppendCombinedText(string existing, string next)
        {
            var left = (existing ?? string.Empty).TrimEnd();
            var right = (next ?? string.Empty).TrimStart();

            if (string.IsNullOrWhiteSpace(left))
            {
                return right.Trim();
            }

            if (string.IsNullOrWhiteSpace(right))
            {
                return left;
            }

            var prevChar = left[left.Length - 1];
            var nextChar = right[0];

            var needsNoSpace = char.IsPunctuation(prevChar) || char.IsPunctuation(nextChar);
            return needsNoSpace ? left + right : left + " " + right;
        }

        /// <summary>
        /// Candidates are visited best score first, then best source, so the one kept for each key
        /// is the strongest. CandidateKey is preferred and the element key is the fallback;
        /// candidates with neither are dropped.
        /// </summary>
        private static List<MatchCandidate> DeduplicateMatchCandidates(List<MatchCandidate> candidates)
        {
            if (candidates == null || candidates.Count <= 1)
            {
                return candidates ?? new List<MatchCandidate>();
            }

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var unique = new List<MatchCandidate>();

            foreach (var candidate in candidates.OrderByDescending(c => c.Score).ThenBy(c => GetMatchSourcePriority(c.Element)))
            {
                var key = CandidateKey(candidate);
                if (string.IsNullOrWhiteSpace(key))
                {
                    key = BuildCandidateElementKey(candidate?.Element);
                }

                if (string.IsNullOrWhiteSpace(key) || !seen.Add(key))
                {
                    continue;
                }

                unique.Add(candidate);
            }

            return unique;
        }

        /// <summary>
        /// Lower numbers sort first: embedded is -1, pdf 0, any other or missing type 1, image 2.
        /// The type is trimmed and case is ignored.
        /// </summary>
        private static int GetMatchSourcePriority(TextElement element)
        {
            var type = (element?.Type ?? string.Empty).Trim();
            if (type.Equals("embedded", StringComparison.OrdinalIgnoreCase))
            {
                return -1;
            }

            if (type.Equals("pdf", StringComparison.OrdinalIgnoreCase))
            {
                return 0;
            }

            if (type.Equals("image", StringComparison.OrdinalIgnoreCase))
            {
                return 2;
            }

            return 1;
        }

        /// <summary>
        /// Shows the candidate's document at page 1 or later and marks the exact substring box when
        /// one is known, or a 60x18 default box. It adds a lasting preview highlight and also
        /// flashes the area for 900 ms at 120 ms steps. Errors are swallowed so a failed preview
        /// cannot break the picker.
        /// </summary>
        private void PreviewCandidate(MatchCandidate candidate)
        {
            if (candidate == null || _viewer == null)
            {
                return;
            }

            try
            {
                var targetPage = Math.Max(1, candidate.PageIndex);
                if (!TryFocusCandidateDocument(candidate, targetPage))
                {
                    return;
                }

                var rect = DeriveRectangle(candidate.Element);
                if (candidate.MatchStartIndex.HasValue &&
                    candidate.MatchLength.HasValue)
                {
                    var partialRect = candidate.Element?.GetPartialBoundingBox(candidate.MatchStartIndex.Value, candidate.MatchLength.Value);
                    if (partialRect.HasValue)
                    {
                        rect = partialRect.Value;
                    }
                }

                if (rect.Width <= 0 || rect.Height <= 0)
                {
                    rect = new Rectangle(0, 0, 60, 18);
                }

                ShowCandidatePreviewHighlight(candidate.Document, targetPage, rect);
                _viewer.FlashDocumentHighlight(targetPage, rect, Color.FromArgb(220, SnipColors.Text), durationMs: 900, intervalMs: 120);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Only one preview highlight exists at a time; the old one is removed before the new one
        /// is added to the document.
        /// </summary>
        private void ShowCandidatePreviewHighlight(DocumentEntry document, int page, Rectangle rect)
        {
            ClearCandidatePreviewHighlight();

            if (document == null || rect.IsEmpty)
            {
                return;
            }

            _candidatePreviewHighlight = new HighlightEntry
            {
                Page = page,
                Rect = rect,
                Color = SnipColors.Text,
                IsSearchHighlight = true
            };

            _candidatePreviewDocument = document;
            document.Highlights.Add(_candidatePreviewHighlight);
            _viewer?.Invalidate();
        }

        /// <summary>
        /// Also used by PromptForCandidate's finally block, so the preview never stays in a
        /// document after the picker closes.
        /// </summary>
        private void ClearCandidatePreviewHighlight()
        {
            if (_candidatePreviewDocument != null && _candidatePreviewHighlight != null)
            {
                _candidatePreviewDocument.Highlights.Remove(_candidatePreviewHighlight);
            }

            _candidatePreviewDocument = null;
            _candidatePreviewHighlight = null;
            _viewer?.Invalidate();
        }

        /// <summary>
        /// Tries the original path, the working path and the display name, each as given and then
        /// as a full path. After that it looks for a viewer document that is the same instance or
        /// has the same original path. Only the first such document is tried, and its result is
        /// returned.
        /// </summary>
        private bool TryFocusCandidateDocument(MatchCandidate candidate, int targetPage)
        {
            if (candidate?.Document == null || _viewer == null)
            {
                return false;
            }

            var candidatePaths = new[] { candidate.Document.OriginalPath, candidate.Document.WorkingPath, candidate.Document.DisplayName };
            foreach (var path in candidatePaths)
            {
                if (string.IsNullOrWhiteSpace(path))
                {
                    continue;
                }

                if (_viewer.TryFocusDocument(path, targetPage))
                {
                    return true;
                }

                try
                {
                    var fullPath = Path.GetFullPath(path);
                    if (_viewer.TryFocusDocument(fullPath, targetPage))
                    {
                        return true;
                    }
                }
                catch
                {
                    // ignored
                }
            }

            if (_viewer.DocumentManager != null)
            {
                for (var i = 0; i < _viewer.DocumentManager.Count; i++)
                {
                    var doc = _viewer.DocumentManager.GetDocument(i);
                    if (!ReferenceEquals(doc, candidate.Document) && !string.Equals(doc?.OriginalPath, candidate.Document.OriginalPath, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    var path = doc?.OriginalPath ?? doc?.WorkingPath;
                    return !string.IsNullOrWhiteSpace(path) && _viewer.TryFocusDocument(path, targetPage);
                }
            }

            return false;
        }

        /// <summary>
        /// For numbers, the cell gets the source text and the element text is kept for the note.
        /// Otherwise a case-insensitive search locates the source inside the element. For example,
        /// "ACME" in "Invoice ACME Ltd" gives start 8, length 4 and matched text "ACME". With no
        /// hit, the source text is used, or the element text when the source is blank.
        /// </summary>
        private void PopulateMatchDetails(MatchCandidate candidate)
        {
            if (candidate == null)
            {
                return;
            }

            var candidateText = candidate.Element?.Text;
            var source = candidate.SourceValueText;

            if (candidate.SourceNumericValue.HasValue)
            {
                candidate.MatchedText = candidateText?.Trim();
                candidate.OutputText = candidate.SourceValueText;
                return;
            }

            if (!string.IsNullOrWhiteSpace(candidateText) && !string.IsNullOrWhiteSpace(source))
            {
                var index = candidateText.IndexOf(source, StringComparison.OrdinalIgnoreCase);
                if (index >= 0)
                {
                    candidate.MatchStartIndex = index;
                    // Min keeps the length inside the element text so Substring cannot run past
                    // its end.
                    candidate.MatchLength = Math.Min(source.Length, candidateText.Length - index);
                    candidate.MatchedText = candidateText.Substring(index, candidate.MatchLength.Value).Trim();
                    candidate.OutputText = candidate.MatchedText;
                    return;
                }
            }

            candidate.MatchedText = string.IsNullOrWhiteSpace(source) ? candidateText : source;
            candidate.OutputText = candidate.MatchedText;
        }
    }
}
