/*
 * Recovers the text that lies inside a rectangular selection on one page of a DocumentEntry. It
 * reads per-character boxes first and falls back to OCR text elements only when that yields
 * nothing. ExtractText drives both paths. Each path pads the selection, keeps the items whose
 * boxes meet it, groups them into lines by vertical position, orders each line left to right and
 * joins the lines with line breaks. The character path also decides where spaces go between
 * glyphs, by comparing each horizontal gap with a threshold built from that line's own gap
 * statistics. LooksLikeMissingSpaces is a separate check on a finished string that flags
 * run-together words by counting case changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using Docnet.Core.Models;

namespace ExcelAddIn1
{
    internal static class EmbeddedTextExtractor
    {
        /// <summary>
        /// The OCR path uses this as the largest difference between vertical centres, in box units,
        /// for two elements to share a line; the character path uses CharacterLineTolerance widened
        /// by glyph height instead.
        /// </summary>
        private const float SelectionLineTolerance = 8f;
        private const float CharacterLineTolerance = 14f;
        private const float CharacterSpaceMultiplier = 1.25f;
        private const float CharacterPairSpaceMultiplier = 0.9f;
        private const float CharacterSpaceRatio = 0.35f;
        private const float CharacterBaselineGapRatio = 0.45f;
        private const float UniformGapMultiplier = 2.1f;
        private const float WordGapBlendFactor = 0.6f;
        private const float CharacterLineOverlapRatio = 0.35f;
        private const float SelectionEdgePadding = 2f;
        private const float NumericGapJoinMultiplier = 1.9f;

        /// <summary>
        /// HasWordSpacing is true when the text holds any whitespace, whether read from the source
        /// or inserted between glyphs.
        /// </summary>
        public sealed class EmbeddedTextResult
        {
            public string Text { get; set; }
            public bool HasWordSpacing { get; set; }
        }

        /// <summary>
        /// Returns null when doc is null or when neither source gives non-empty text. Character
        /// data is used whenever it produces anything. The selection is passed through unchanged,
        /// so it must be in the same coordinate space as the character and OCR boxes.
        /// </summary>
        public static EmbeddedTextResult ExtractText(DocumentEntry doc, int pageIndex, Rectangle selection, bool collapseWhitespace)
        {
            if (doc == null)
            {
                return null;
            }

            bool hadSpacing;
            string characterText = ExtractTextFromCharacterData(doc, pageIndex, selection, collapseWhitespace, out hadSpacing);
            if (!string.IsNullOrEmpty(characterText))
            {
                return new EmbeddedTextResult
                {
                    Text = characterText,
                    HasWordSpacing = hadSpacing || ContainsWhitespace(characterText)
                };
            }

            bool elementsHadSpacing;
            string elementText = ExtractTextFromTextElements(doc, pageIndex, selection, collapseWhitespace, out elementsHadSpacing);
            if (!string.IsNullOrEmpty(elementText))
            {
                return new EmbeddedTextResult
                {
                    Text = elementText,
                    HasWordSpacing = elementsHadSpacing || ContainsWhitespace(elementText)
                };
            }

            return null;
        }

        private static string ExtractTextFromCharacterData(DocumentEntry doc, int pageIndex, Rectangle selection, bool collapseWhitespace, out bool hadSpacing)
        {
            hadSpacing = false;
            var characters = doc?.GetCharacters(pageIndex);
            if (characters == null || characters.Count == 0)
            {
                return null;
            }

            // Padding by SelectionEdgePadding on every side keeps glyphs that only touch the
            // selection edge: a selection at (10,10) sized 50x20 becomes (8,8) sized 54x24.
            RectangleF selectionRect = InflateRectangle(new RectangleF(selection.X, selection.Y, selection.Width, selection.Height), SelectionEdgePadding);

            // Characters are sorted by vertical centre, then left edge, so GroupCharactersByLine
            // receives them top to bottom and each new row is opened by a glyph from that row.
            var intersecting = characters
                .Where(ch => selectionRect.IntersectsWith(GetRectangleFromBoundBox(ch.Box)))
                .OrderBy(ch =>
                {
                    var rect = GetRectangleFromBoundBox(ch.Box);
                    return rect.Top + (rect.Height / 2f);
                })
                .ThenBy(ch => ch.Box.Left)
                .ToList();

            if (intersecting.Count == 0)
            {
                return null;
            }

            var lines = GroupCharactersByLine(intersecting);

            var lineBuilder = new StringBuilder();
            foreach (var lineGroup in lines)
            {
                var orderedLine = lineGroup
                    .OrderBy(c => c.Box.Left)
                    .ToList();

                var lineText = new StringBuilder();
                // The threshold is computed once per line from that line's own gaps, so tightly
                // and loosely set lines on one page are judged separately.
                float localGapThreshold = CalculateGapThreshold(orderedLine);
                Character? previous = null;
                bool lineHadSpacing = false;

                foreach (var ch in orderedLine)
                {
                    // A whitespace glyph adds at most one space in a row. Clearing previous stops
                    // the gap after it from being measured, so no second, inserted space can
                    // follow.
                    if (char.IsWhiteSpace(ch.Char))
                    {
                        if (lineText.Length == 0 || lineText[lineText.Length - 1] != ' ')
                        {
                            lineText.Append(' ');
                        }

                        previous = null;
                        continue;
                    }

                    if (previous != null)
                    {
                        // Widths are floored at 1 so that very narrow glyphs still give a usable
                        // reference width.
                        RectangleF prevRect = GetRectangleFromBoundBox(previous.Value.Box);
                        float prevWidth = Math.Max(1f, prevRect.Width);
                        RectangleF currentRect = GetRectangleFromBoundBox(ch.Box);
                        float currentWidth = Math.Max(1f, currentRect.Width);
                        float referenceCharWidth = Math.Max(prevWidth, currentWidth);
                        // With localGapThreshold 2 and glyph widths 8 and 10, the reference width
                        // is 10, baselineGap is max(2, 4.5) = 4.5 and the adaptive threshold is
                        // max(4.5, 9) = 9. A gap of 9 passes the first test. A gap of 5 passes the
                        // second test, since 5 ≥ 4.5 and 5/10 ≥ 0.35. A gap of 4 gives no space.
                        float baselineGap = Math.Max(localGapThreshold, referenceCharWidth * CharacterBaselineGapRatio);
                        float adaptiveGapThreshold = Math.Max(baselineGap, referenceCharWidth * CharacterPairSpaceMultiplier);
                        // The gap uses the raw box edges, so overlapping glyphs give a zero or
                        // negative gap and never get a space.
                        float gap = ch.Box.Left - previous.Value.Box.Right;
                        bool implicitSpace = gap >= adaptiveGapThreshold;
                        if (!implicitSpace && gap >= baselineGap && referenceCharWidth > 0 && gap / referenceCharWidth >= CharacterSpaceRatio)
                        {
                            implicitSpace = true;
                        }

                        // Between two digits a space survives only if the gap reaches
                        // NumericGapJoinMultiplier times the reference width. With a reference
                        // width of 6, any gap under 11.4 is joined, so widely tracked digit runs
                        // stay one token.
                        if (implicitSpace
                            && char.IsDigit(previous.Value.Char)
                            && char.IsDigit(ch.Char)
                            && gap < referenceCharWidth * NumericGapJoinMultiplier)
                        {
                            implicitSpace = false;
                        }

                        // The last-character check avoids a second space right after a whitespace
                        // glyph. lineHadSpacing records only inserted spaces; explicit ones are
                        // caught by the IndexOf check below.
                        if (implicitSpace && lineText.Length > 0 && lineText[lineText.Length - 1] != ' ')
                        {
                            lineText.Append(' ');
                            lineHadSpacing = true;
                        }
                    }

                    lineText.Append(ch.Char);
                    previous = ch;
                }

                // Trimming removes spaces from leading or trailing whitespace glyphs. A line that
                // held only whitespace is skipped and adds no blank line.
                var trimmedLine = lineText.ToString().Trim();
                if (trimmedLine.Length == 0)
                {
                    continue;
                }

                if (lineBuilder.Length > 0)
                {
                    // Lines are separated by Environment.NewLine, and none trails the last line.
                    lineBuilder.AppendLine();
                }

                lineBuilder.Append(trimmedLine);
                // A line counts as spaced if a space was inserted or if the trimmed text keeps a
                // space from an explicit whitespace glyph.
                hadSpacing |= lineHadSpacing || trimmedLine.IndexOf(' ') >= 0;
            }

            if (lineBuilder.Length == 0)
            {
                return null;
            }

            string snippet = lineBuilder.ToString();

            if (!collapseWhitespace)
            {
                return snippet;
            }

            // Collapsing also turns the line breaks into single spaces, so the collapsed result is
            // always a single line.
            return CollapseWhitespace(snippet);
        }

        private static string ExtractTextFromTextElements(DocumentEntry doc, int pageIndex, Rectangle selection, bool collapseWhitespace, out bool hadSpacing)
        {
            hadSpacing = false;
            // This path only runs when the character path returned null or empty text.
            var ocrData = doc?.GetOcrData(pageIndex);
            if (ocrData?.TextElements == null || ocrData.TextElements.Count == 0)
            {
                return null;
            }

            RectangleF selectionRect = InflateRectangle(new RectangleF(selection.X, selection.Y, selection.Width, selection.Height), SelectionEdgePadding);

            // Elements with a null Bbox are dropped here, so the grouping below never passes null
            // to GetBoundingRectangle. Ordering is by top edge, not by centre as in the character
            // path.
            var intersecting = ocrData.TextElements
                .Where(te => te?.Bbox != null && selectionRect.IntersectsWith(GetBoundingRectangle(te.Bbox)))
                .OrderBy(te => GetBoundingRectangle(te.Bbox).Top)
                .ThenBy(te => GetBoundingRectangle(te.Bbox).Left)
                .ToList();

            if (intersecting.Count == 0)
            {
                return null;
            }

            var lines = new List<List<TextElement>>();
            foreach (var te in intersecting)
            {
                var rect = GetBoundingRectangle(te.Bbox);
                // An element joins the most recently created line whose first element has a centre
                // within SelectionLineTolerance of its own; otherwise it starts a new line.
                // Because only the first element is compared, a line's reference position does not
                // move as elements are added.
                var line = lines.LastOrDefault(g => AreRectanglesOnSameLine(GetBoundingRectangle(g[0].Bbox), rect));
                if (line == null)
                {
                    line = new List<TextElement>();
                    lines.Add(line);
                }

                line.Add(te);
            }

            var lineBuilder = new StringBuilder();
            foreach (var line in lines)
            {
                var ordered = line.OrderBy(el => GetBoundingRectangle(el.Bbox).Left).ToList();
                // Each element's text is trimmed and empty ones are skipped. The rest are joined
                // with single spaces, so any line with two or more non-empty elements counts as
                // spaced.
                string lineText = string.Join(" ", ordered
                    .Select(el => (el.Text ?? string.Empty).Trim())
                    .Where(text => !string.IsNullOrEmpty(text)));

                if (string.IsNullOrEmpty(lineText))
                {
                    continue;
                }

                if (lineBuilder.Length > 0)
                {
                    lineBuilder.AppendLine();
                }

                lineBuilder.Append(lineText);
                hadSpacing |= lineText.IndexOf(' ') >= 0;
            }

            if (lineBuilder.Length == 0)
            {
                return null;
            }

            string result = lineBuilder.ToString();
            if (!collapseWhitespace)
            {
                return result;
            }

            return CollapseWhitespace(result);
        }

        /// <summary>
        /// Width and height are floored at 1. A null box gives RectangleF.Empty, which
        /// AreRectanglesOnSameLine places on no line.
        /// </summary>
        private static RectangleF GetBoundingRectangle(BoundingBox bbox)
        {
            if (bbox == null)
            {
                return RectangleF.Empty;
            }

            var (minX, maxX, minY, maxY) = bbox.GetBounds();
            float left = minX;
            float top = minY;
            float width = Math.Max(1f, maxX - minX);
            float height = Math.Max(1f, maxY - minY);
            return new RectangleF(left, top, width, height);
        }

        /// <summary>
        /// Min and Max normalise boxes whose edges come in either order, such as a top that is
        /// numerically larger than the bottom. Sizes are floored at 1 so zero-width glyphs still
        /// have an area.
        /// </summary>
        private static RectangleF GetRectangleFromBoundBox(Docnet.Core.Models.BoundBox box)
        {
            float left = Math.Min(box.Left, box.Right);
            float right = Math.Max(box.Left, box.Right);
            float top = Math.Min(box.Top, box.Bottom);
            float bottom = Math.Max(box.Top, box.Bottom);
            return new RectangleF(left, top, Math.Max(1f, right - left), Math.Max(1f, bottom - top));
        }

        /// <summary>
        /// A zero or negative padding returns the rectangle unchanged rather than shrinking it.
        /// </summary>
        private static RectangleF InflateRectangle(RectangleF rect, float padding)
        {
            if (padding <= 0)
            {
                return rect;
            }

            return new RectangleF(rect.Left - padding, rect.Top - padding, rect.Width + (padding * 2f), rect.Height + (padding * 2f));
        }

        private static bool AreRectanglesOnSameLine(RectangleF first, RectangleF second)
        {
            if (first == RectangleF.Empty || second == RectangleF.Empty)
            {
                return false;
            }

            float firstCenter = first.Top + (first.Height / 2f);
            float secondCenter = second.Top + (second.Height / 2f);
            return Math.Abs(firstCenter - secondCenter) <= SelectionLineTolerance;
        }

        /// <summary>
        /// Each character joins the line chosen by FindMatchingLineIndex or starts a new line;
        /// lines are then ordered top to bottom by mean centre. Line statistics are recomputed on
        /// every call, so a line's centre shifts as glyphs join it.
        /// </summary>
        private static List<List<Character>> GroupCharactersByLine(List<Character> orderedCharacters)
        {
            var lines = new List<List<Character>>();

            if (orderedCharacters == null || orderedCharacters.Count == 0)
            {
                return lines;
            }

            foreach (var candidate in orderedCharacters)
            {
                int matchedIndex = FindMatchingLineIndex(lines, candidate);
                if (matchedIndex >= 0)
                {
                    lines[matchedIndex].Add(candidate);
                }
                else
                {
                    lines.Add(new List<Character> { candidate });
                }
            }

            return lines.OrderBy(GetLineCenterY).ToList();
        }

        /// <summary>
        /// Among lines that are within tolerance or overlap enough vertically, returns the one
        /// whose mean centre is nearest the candidate's centre, or -1 if none qualify. Tolerance is
        /// the larger of CharacterLineTolerance and 0.85 of the line's mean glyph height: mean
        /// height 20 gives 17, and mean height 10 gives 14.
        /// </summary>
        private static int FindMatchingLineIndex(List<List<Character>> lines, Character candidate)
        {
            if (lines == null || lines.Count == 0)
            {
                return -1;
            }

            int bestIndex = -1;
            float bestScore = float.MaxValue;

            RectangleF candidateRect = GetRectangleFromBoundBox(candidate.Box);
            float candidateCenter = candidateRect.Top + (candidateRect.Height / 2f);

            for (int i = 0; i < lines.Count; i++)
            {
                var line = lines[i];
                if (line == null || line.Count == 0)
                {
                    continue;
                }

                float lineCenter = GetLineCenterY(line);
                float averageHeight = GetAverageLineHeight(line);
                float tolerance = Math.Max(CharacterLineTolerance, averageHeight * 0.85f);
                float delta = Math.Abs(candidateCenter - lineCenter);

                if (delta <= tolerance)
                {
                    if (delta < bestScore)
                    {
                        bestScore = delta;
                        bestIndex = i;
                    }

                    continue;
                }

                // Outside the centre tolerance, a line can still match through vertical overlap,
                // for example a glyph much taller or shorter than the rest of the line. The
                // smallest delta wins across both kinds of match.
                if (HasSufficientVerticalOverlap(line, candidateRect) && delta < bestScore)
                {
                    bestScore = delta;
                    bestIndex = i;
                }
            }

            return bestIndex;
        }

        private static float GetLineCenterY(List<Character> line)
        {
            if (line == null || line.Count == 0)
            {
                return 0f;
            }

            float sum = 0f;
            for (int i = 0; i < line.Count; i++)
            {
                var rect = GetRectangleFromBoundBox(line[i].Box);
                sum += rect.Top + (rect.Height / 2f);
            }

            return sum / line.Count;
        }

        /// <summary>
        /// Heights are floored at 1 per glyph and on average, and an empty line reports 1, so the
        /// tolerance calculation always gets a positive height.
        /// </summary>
        private static float GetAverageLineHeight(List<Character> line)
        {
            if (line == null || line.Count == 0)
            {
                return 1f;
            }

            float sum = 0f;
            for (int i = 0; i < line.Count; i++)
            {
                RectangleF rect = GetRectangleFromBoundBox(line[i].Box);
                sum += Math.Max(1f, rect.Height);
            }

            return Math.Max(1f, sum / line.Count);
        }

        /// <summary>
        /// Overlap is measured against the shorter of the line's full vertical span and the
        /// candidate's height. A line spanning 100–120 and a candidate spanning 115–135 overlap by
        /// 5 out of 20, a ratio of 0.25. That is below CharacterLineOverlapRatio, so there is no
        /// match.
        /// </summary>
        private static bool HasSufficientVerticalOverlap(List<Character> line, RectangleF candidateRect)
        {
            if (line == null || line.Count == 0)
            {
                return false;
            }

            float lineTop = float.MaxValue;
            float lineBottom = float.MinValue;

            foreach (var ch in line)
            {
                RectangleF rect = GetRectangleFromBoundBox(ch.Box);
                lineTop = Math.Min(lineTop, rect.Top);
                lineBottom = Math.Max(lineBottom, rect.Bottom);
            }

            float overlap = Math.Min(lineBottom, candidateRect.Bottom) - Math.Max(lineTop, candidateRect.Top);
            if (overlap <= 0)
            {
                return false;
            }

            float denominator = Math.Max(1f, Math.Min(lineBottom - lineTop, candidateRect.Height));
            return (overlap / denominator) >= CharacterLineOverlapRatio;
        }

        /// <summary>
        /// Finds the gap above which two glyphs on this line count as separate words. Gaps are
        /// taken only between adjacent non-whitespace glyphs, and only when positive.
        /// </summary>
        private static float CalculateGapThreshold(List<Character> orderedLine)
        {
            if (orderedLine == null || orderedLine.Count == 0)
            {
                return float.MaxValue;
            }

            var gaps = new List<float>();
            Character? previous = null;

            foreach (var ch in orderedLine)
            {
                if (char.IsWhiteSpace(ch.Char))
                {
                    previous = null;
                    continue;
                }

                if (previous != null)
                {
                    float gap = ch.Box.Left - previous.Value.Box.Right;
                    if (gap > 0f)
                    {
                        gaps.Add(gap);
                    }
                }

                previous = ch;
            }

            // With no positive gaps, the threshold falls back to 1.25 times the mean glyph width,
            // or uses a width of 6 when the line is all whitespace. It is never below 2.
            if (gaps.Count == 0)
            {
                var charWidths = orderedLine
                    .Where(c => !char.IsWhiteSpace(c.Char))
                    .Select(c => Math.Max(1, c.Box.Right - c.Box.Left))
                    .ToList();

                float avgWidth = charWidths.Count > 0 ? (float)charWidths.Average() : 6f;
                return Math.Max(2f, avgWidth * CharacterSpaceMultiplier);
            }

            gaps.Sort();

            float median = GetPercentileValue(gaps, 0.5);
            float upperQuartile = GetPercentileValue(gaps, 0.75);
            float percentile85 = GetPercentileValue(gaps, 0.85);
            float maxGap = gaps[gaps.Count - 1];

            // Sorted gaps 1, 2, 3, 10 give a median of 2.5, an upper quartile of 4.75, an 85th
            // percentile of 6.85 and a maximum of 10, so wordGap is 10. Since 10 ≥ 2.5 × 1.6, the
            // threshold is 2.5 + 7.5 × 0.6 = 7.0, which is above the quartile. Uniform gaps 2, 2,
            // 2 fail that test and give 2 × 2.1 = 4.2.
            float wordGap = Math.Max(percentile85, maxGap);

            float threshold;
            if (wordGap >= median * 1.6f)
            {
                threshold = median + ((wordGap - median) * WordGapBlendFactor);
                threshold = Math.Max(threshold, upperQuartile);
            }
            else
            {
                threshold = median * UniformGapMultiplier;
            }

            return Math.Max(2f, threshold);
        }

        /// <summary>
        /// Interpolates linearly between the two nearest ranks of an ascending list; an empty list
        /// gives 0. For 1, 2, 3, 10 at 0.75, the position is 2.25, giving 3 + (10 − 3) × 0.25 =
        /// 4.75.
        /// </summary>
        private static float GetPercentileValue(List<float> sortedValues, double percentile)
        {
            if (sortedValues == null || sortedValues.Count == 0)
            {
                return 0f;
            }

            if (percentile <= 0)
            {
                return sortedValues[0];
            }

            if (percentile >= 1)
            {
                return sortedValues[sortedValues.Count - 1];
            }

            double position = percentile * (sortedValues.Count - 1);
            int lowerIndex = (int)Math.Floor(position);
            int upperIndex = (int)Math.Ceiling(position);

            if (lowerIndex == upperIndex)
            {
                return sortedValues[lowerIndex];
            }

            float fraction = (float)(position - lowerIndex);
            return sortedValues[lowerIndex] + ((sortedValues[upperIndex] - sortedValues[lowerIndex]) * fraction);
        }

        /// <summary>
        /// Replaces each run of whitespace, line breaks and tabs included, with one space and trims
        /// the ends. Null stays null, and all-whitespace input becomes an empty string.
        /// </summary>
        private static string CollapseWhitespace(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return text?.Trim();
            }

            var builder = new StringBuilder(text.Length);
            bool previousWasWhitespace = false;

            foreach (char c in text)
            {
                if (char.IsWhiteSpace(c))
                {
                    if (!previousWasWhitespace)
                    {
                        builder.Append(' ');
                        previousWasWhitespace = true;
                    }
                }
                else
                {
                    builder.Append(c);
                    previousWasWhitespace = false;
                }
            }

            return builder.ToString().Trim();
        }

        /// <summary>
        /// Flags a string with no whitespace that changes case at least twice. "HelloWorld" changes
        /// at H-e, o-W and W-o, so it returns true. "Hello" changes once and "ABC" never, so both
        /// return false. Any string containing whitespace returns false.
        /// </summary>
        public static bool LooksLikeMissingSpaces(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            if (text.Any(char.IsWhiteSpace))
            {
                return false;
            }

            int transitions = 0;
            for (int i = 1; i < text.Length; i++)
            {
                char prev = text[i - 1];
                char current = text[i];

                if (char.IsLetter(prev) && char.IsUpper(current) && char.IsLower(prev))
                {
                    transitions++;
                    continue;
                }

                if (char.IsLower(current) && char.IsUpper(prev))
                {
                    transitions++;
                }
            }

            return transitions >= 2;
        }

        /// <summary>
        /// Stops at the first whitespace character; null or empty text gives false.
        /// </summary>
        private static bool ContainsWhitespace(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            foreach (char c in text)
            {
                if (char.IsWhiteSpace(c))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
