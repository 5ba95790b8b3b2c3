/*
 * Finds numbers in a document's OCR text that equal the total of a contiguous run of other numbers
 * stacked in the same column, such as a column of amounts and the figure beside it. FindAllSums
 * walks the pages that FindSumsOptions admits and hands each page's OCR data to ExtractSums.
 * ExtractSums treats every numeric element in turn as a possible total, collects the elements
 * aligned with it and asks TryContiguousSums to add neighbours upward, then downward, until the
 * running total matches. A leading digit 5 may be dropped from a value when that brings the total
 * closer to its target. Each match becomes a SumResult with its values, page and bounding
 * rectangles.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using CysaFen.Core;

namespace ExcelAddIn1
{
    public class FindSums
    {
        public List<SumResult> FindAllSums(DocumentEntry document)
        {
            // With null options the defaults apply: no page filter and no target value, so every
            // page and every found sum is kept.
            return FindAllSums(document, null);
        }

        public List<SumResult> FindAllSums(DocumentEntry document, FindSumsOptions? options)
        {
            var results = new List<SumResult>();
            if (document == null)
            {
                return results;
            }

            options ??= new FindSumsOptions();

            // The page entries are copied to a list first, so the loop reads a snapshot rather
            // than the live collection.
            foreach (var kvp in document.PageOcrData.ToList())
            {
                int pageNum = kvp.Key;
                if (!options.ShouldIncludePage(pageNum))
                {
                    continue;
                }

                var ocrData = kvp.Value;
                if (ocrData == null)
                {
                    continue;
                }

                var pageResults = ExtractSums(ocrData);
                foreach (var result in pageResults)
                {
                    // ExtractSums does not know the page, so the page number is stamped here,
                    // before the target filter runs.
                    result.Page = pageNum;
                    // Passing ApproximatelyEqual makes target filtering use the same tolerance as
                    // the sum matching itself.
                    if (options.ShouldIncludeSum(result.SumValue, ApproximatelyEqual))
                    {
                        results.Add(result);
                    }
                }
            }
            return results;
        }

        private List<SumResult> ExtractSums(OcrData ocrData)
        {
            var results = new List<SumResult>();
            if (ocrData == null || ocrData.TextElements == null || ocrData.TextElements.Count == 0) return results;

            // --- Build a list of elements with at least one number ---
            var prepared = new List<(TextElement el, double firstValue, float cx, float cy, float w, float h)>();
            foreach (var e in ocrData.TextElements)
            {
                var nums = Utils.ExtractNumbers(e.GetText() ?? string.Empty);
                if (nums.Count == 0) continue;
                var (minX, maxX, minY, maxY) = e.Bbox.GetBounds();
                float h = maxY - minY;
                float w = maxX - minX;
                float cx = (minX + maxX) / 2f;
                float cy = (minY + maxY) / 2f;
                // Only the first number found in an element takes part; the centre and size feed
                // the column test below.
                prepared.Add((e, nums[0], cx, cy, w, h));
            }
            if (prepared.Count == 0) return results;

            // --- Find vertically-aligned candidates ---
            foreach (var candidate in prepared)
            {
                var sameColumn = new List<(TextElement el, double val, float cx, float cy, float w, float h)>();
                foreach (var p in prepared)
                {
                    // Only the candidate object itself is skipped, so another element with the
                    // same text still counts as a neighbour.
                    if (ReferenceEquals(candidate.el, p.el)) continue;
                    float hScale = Math.Min(candidate.w, p.w);
                    // The tolerance scales with the narrower element: widths 40 and 20 give max(5,
                    // 10) = 10, so centres up to 10 units apart share a column, while very narrow
                    // elements still get 5.
                    float dispThreshold = Math.Max(5f, 0.5f * hScale);
                    if (Math.Abs(candidate.cx - p.cx) <= dispThreshold)
                    {
                        sameColumn.Add(p);
                    }
                }

                if (sameColumn.Count == 0) continue;

                // Sort by y (top to bottom). In screen coordinates Y increases downward,
                // so "above" means cy < candidate.cy (smaller Y).
                sameColumn.Sort((a, b) => a.cy.CompareTo(b.cy));
                // insertIndex is the first neighbour strictly below the candidate; one at the same
                // height counts as above. With neighbour heights 10, 20, 40 and the candidate at
                // 30, insertIndex is 2, so the upward scan starts at index 1 and the downward scan
                // at index 2.
                int insertIndex = sameColumn.FindIndex(e => e.cy > candidate.cy);
                if (insertIndex < 0) insertIndex = sameColumn.Count; // all are above

                // scan upward first, then downward
                var sumAttempt = TryContiguousSums(insertIndex - 1, -1, sameColumn, candidate.el, candidate.firstValue, 1.5);
                // The downward scan runs only when the upward scan found nothing; an upward match
                // of a single term blocks it and is then rejected below.
                if (sumAttempt == null || sumAttempt.Value.terms == null || sumAttempt.Value.terms.Count == 0)
                {
                    sumAttempt = TryContiguousSums(insertIndex, 1, sameColumn, candidate.el, candidate.firstValue, 1.5);
                }

                // At least two terms are required, so one neighbour that simply equals the
                // candidate is not reported as a sum.
                if (sumAttempt == null || sumAttempt.Value.terms == null || sumAttempt.Value.terms.Count < 2)
                {
                    continue;
                }

                var sumElement = candidate.el;
                // The total can be the candidate's stripped value rather than its first parsed
                // number, depending on which one matched.
                double totalSum = sumAttempt.Value.total;
                var termElements = sumAttempt.Value.terms.Select(t => t.element).ToList();
                var termValues = sumAttempt.Value.terms.Select(t => t.value).ToList();

                Rectangle? sumRect = CalculateSumBoundingBox(sumElement);
                Rectangle? termRect = CalculateTermBoundingBox(termElements);

                // Each candidate yields at most one result, but the same element may appear as a
                // term in several results.
                results.Add(new SumResult
                {
                    SumElement = sumElement,
                    SumValue = totalSum,
                    TermElements = termElements,
                    TermValues = termValues,
                    SumRect = sumRect.HasValue ? new Rectangle?(sumRect.Value) : null,
                    TermRect = termRect.HasValue ? new Rectangle?(termRect.Value) : null
                });
            }

            return results;
        }

        /// <summary>
        /// Walks sameColumn from startIndex by step (-1 upward, +1 downward), adding at most 10
        /// values. It returns the terms and the matched target at the first approximate match, and
        /// null when the walk leaves the list, uses up its steps or overshoots.
        /// </summary>
        private (List<(TextElement element, double value)> terms, double total)?
            TryContiguousSums(int startIndex, int step,
                              List<(TextElement el, double val, float cx, float cy, float w, float h)> sameColumn,
                              TextElement candidateElement, double candidateValue, double sumOvershootFactor)
        {
            bool candidateStripped = TryStripLeadingCurrencyFive(candidateElement, candidateValue, out var strippedCandidate);
            var terms = new List<(TextElement element, double value)>();
            double runningTotal = 0;
            int idx = startIndex;
            int maxSteps = 10;
            int steps = 0;

            while (idx >= 0 && idx < sameColumn.Count && steps < maxSteps)
            {
                var item = sameColumn[idx];
                double v = item.val;

                // A term whose leading 5 can be dropped takes the reduced value when that lands
                // closer to the target: candidate 150, running total 100, term 550 stripped to 50
                // gives distances 500 and 0, so 50 is used.
                if (TryStripLeadingCurrencyFive(item.el, item.val, out var strippedTermCandidate))
                {
                    double adjustedTarget = candidateValue;
                    // The stripped candidate becomes the target only when it is nearer to the
                    // running total than the raw value.
                    if (candidateStripped &&
                        Math.Abs(strippedCandidate - runningTotal) < Math.Abs(candidateValue - runningTotal))
                    {
                        adjustedTarget = strippedCandidate;
                    }

                    double unadjustedDistance = Math.Abs((runningTotal + item.val) - adjustedTarget);
                    double strippedDistance = Math.Abs((runningTotal + strippedTermCandidate) - adjustedTarget);
                    if (strippedDistance < unadjustedDistance)
                    {
                        v = strippedTermCandidate;
                    }
                }

                runningTotal += v;
                terms.Add((item.el, v));

                double matchTarget = candidateStripped ? strippedCandidate : candidateValue;
                // Either the raw or the stripped candidate counts as a match; when both match, the
                // returned total is the stripped one.
                if (ApproximatelyEqual(runningTotal, candidateValue) || ApproximatelyEqual(runningTotal, matchTarget))
                {
                    return (terms, ApproximatelyEqual(runningTotal, matchTarget) ? matchTarget : candidateValue);
                }

                double maxTarget = Math.Abs(candidateValue);
                double maxTargetStripped = candidateStripped ? Math.Abs(strippedCandidate) : 0.0;
                // Stops the walk once the total is clearly past the target: candidate 200 with
                // factor 1.5 allows 1.5 × 200 + 1 = 301 in absolute value.
                double maxAllowed = sumOvershootFactor * Math.Max(maxTarget, maxTargetStripped) + 1.0;
                if (Math.Abs(runningTotal) > maxAllowed)
                {
                    break;
                }

                idx += step;
                steps++;
            }

            return null;
        }

        /// <summary>
        /// Tries dropping the first digit 5 of the value's text form, after any sign, and
        /// re-parsing the rest. On any refusal it returns false and leaves strippedValue equal to
        /// originalValue.
        /// </summary>
        private bool TryStripLeadingCurrencyFive(TextElement element, double originalValue, out double strippedValue)
        {
            strippedValue = originalValue;
            if (element == null) return false;

            string abs = originalValue.ToString();
            int leadingMagnitudeIndex = 0;
            char sign = '\0';
            if (abs.StartsWith("-", StringComparison.Ordinal) ||
                abs.StartsWith("+", StringComparison.Ordinal))
            {
                leadingMagnitudeIndex = 1;
                sign = abs[0];
            }

            // There must be at least one digit after the 5, or nothing would remain to parse.
            if (abs.Length < leadingMagnitudeIndex + 2 || abs[leadingMagnitudeIndex] != '5')
            {
                return false;
            }

            // Avoid stripping from legitimate small values (e.g., 58, 512.00) and only
            // strip if the remaining magnitude is meaningfully smaller.
            if (Math.Abs(originalValue) < 100.0)
            {
                return false;
            }

            // The sign is kept: -5300 becomes "-300" and 550 becomes "50", which passes both later
            // checks because 50 < 550 and the drop is 500.
            string withoutLeadingFive = (leadingMagnitudeIndex == 1 ? sign.ToString() : string.Empty) +
                                        abs.Substring(leadingMagnitudeIndex + 1).TrimStart();
            var parsed = Utils.TryParseNumberToken(withoutLeadingFive);
            if (parsed == null)
            {
                return false;
            }

            double candidate = parsed.Value;
            if (Math.Abs(candidate) >= Math.Abs(originalValue))
            {
                return false;
            }

            // Require a non-trivial reduction to avoid over-correcting normal amounts.
            if (Math.Abs(originalValue - candidate) < 10.0)
            {
                return false;
            }

            strippedValue = candidate;
            return true;
        }

        /// <summary>
        /// The tolerance is the larger of 0.5 and 0.1% of the bigger magnitude: 10 and 10.4 match,
        /// and 1000 and 1000.8 match because the tolerance there is about 1.0.
        /// </summary>
        private bool ApproximatelyEqual(double a, double b)
        {
            double scale = Math.Max(Math.Max(Math.Abs(a), Math.Abs(b)), 1.0);
            double tolerance = Math.Max(0.5, 0.001 * scale); // allow ~0.1% or 0.5 absolute, whichever is larger
            return Math.Abs(a - b) <= tolerance;
        }

        private Rectangle? CalculateSumBoundingBox(TextElement sumElement)
        {
            if (sumElement?.Bbox == null) return null;
            var (minX, maxX, minY, maxY) = sumElement.Bbox.GetBounds();
            // The (int) casts truncate the float bounds toward zero.
            return new Rectangle((int)minX, (int)minY, (int)(maxX - minX), (int)(maxY - minY));
        }

        private Rectangle? CalculateTermBoundingBox(List<TextElement> termElements)
        {
            if (termElements == null || termElements.Count == 0) return null;

            // Starting from the opposite extremes lets the first box found set every bound;
            // elements without a box are skipped.
            float minX = float.MaxValue, maxX = float.MinValue;
            float minY = float.MaxValue, maxY = float.MinValue;

            foreach (var termElement in termElements)
            {
                if (termElement?.Bbox != null)
                {
                    var (elMinX, elMaxX, elMinY, elMaxY) = termElement.Bbox.GetBounds();
                    if (elMinX < minX) minX = elMinX;
                    if (elMaxX > maxX) maxX = elMaxX;
                    if (elMinY < minY) minY = elMinY;
                    if (elMaxY > maxY) maxY = elMaxY;
                }
            }


            // Null comes back when no term had a box or the union has zero width or height.
            if (maxX > minX && maxY > minY && minX < float.MaxValue && minY < float.MaxValue)
            {
                return new Rectangle((int)minX, (int)minY, (int)(maxX - minX), (int)(maxY - minY));
            }

            return null;
        }
    }

    public sealed class FindSumsOptions
    {
        public bool AllDocuments { get; set; }
        public ISet<int> PageFilter { get; set; }
        public double? TargetValue { get; set; }
        public string DocumentKey { get; set; }

        /// <summary>
        /// AllDocuments overrides the page filter, and a null or empty filter admits every page.
        /// </summary>
        public bool ShouldIncludePage(int page)
        {
            if (AllDocuments)
            {
                return true;
            }
            return PageFilter == null || PageFilter.Count == 0 || PageFilter.Contains(page);
        }

        /// <summary>
        /// With no target every sum passes; a null comparer falls back to a fixed absolute
        /// tolerance of 0.5.
        /// </summary>
        public bool ShouldIncludeSum(double sumValue, Func<double, double, bool> comparer)
        {
            if (!TargetValue.HasValue)
            {
                return true;
            }
            return comparer != null
                ? comparer(sumValue, TargetValue.Value)
                : Math.Abs(sumValue - TargetValue.Value) <= 0.5;
        }
    }
}
