/*
 * Holds OCR results deserialized from JSON with System.Text.Json: a page's full text and its text
 * elements, each with text, a four-corner box, a confidence and a type. TextElement turns a
 * substring of its text into a pixel rectangle, using per-character boxes when there is one per
 * character and otherwise slicing its box in proportion to character positions.
 * TryGetLooseMatchSpan finds a query while ignoring case and non-alphanumeric characters, then
 * maps the hit back to indices in the original text for GetPartialBoundingBox. OcrData also caches
 * an OcrPageSearchIndex built from its elements, and SumResult and SearchResult carry match
 * results with their page indices.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Text.Json.Serialization;

namespace ExcelAddIn1
{
    public class OcrData
    {
        [JsonIgnore]
        private OcrPageSearchIndex _searchIndex;
        /// <summary>
        /// A count of -1 marks an index that has never been built.
        /// </summary>
        private int _searchIndexElementCount = -1;
        private bool _searchIndexDocumentIsPdf;

        [JsonPropertyName("full_text")]
        public string FullText { get; set; }

        internal void EnsureSearchIndexFresh(bool documentIsPdf)
        {
            int currentCount = TextElements?.Count ?? 0;
            // Staleness is judged only by element count and the PDF flag, so an edit that keeps
            // the count leaves the existing index in place.
            if (_searchIndex != null && _searchIndexElementCount == currentCount && _searchIndexDocumentIsPdf == documentIsPdf)
            {
                return;
            }

            _searchIndex = OcrPageSearchIndex.Build(this, documentIsPdf);
            _searchIndexElementCount = currentCount;
            _searchIndexDocumentIsPdf = documentIsPdf;
        }

        /// <summary>
        /// Stays null until EnsureSearchIndexFresh has run at least once, so callers must call that
        /// first.
        /// </summary>
        internal OcrPageSearchIndex SearchIndex => _searchIndex;

        public string GetFullText()
        {
            // FullText is used only when there are no elements; otherwise element texts are joined
            // with single spaces, so "Total" and "12.50" give "Total 12.50".
            if (TextElements == null || TextElements.Count == 0) return FullText ?? string.Empty;
            return string.Join(" ", TextElements.Select(e => e.GetText()));
        }

        [JsonPropertyName("elements")]
        public List<TextElement> TextElements { get; set; } = new List<TextElement>();
    }
    public class SumResult
    {
        public TextElement SumElement { get; set; }
        public double SumValue { get; set; }
        public List<TextElement> TermElements { get; set; } = new List<TextElement>();
        public List<double> TermValues { get; set; } = new List<double>();
        public Rectangle? SumRect { get; set; }
        public Rectangle? TermRect { get; set; }
        public int Page { get; set; }
    }
    public class TextElement
    {

        [JsonPropertyName("text")]
        public string Text { get; set; }
        [JsonPropertyName("bbox")]
        public BoundingBox Bbox { get; set; }
        [JsonPropertyName("confidence")]
        public float Confidence { get; set; }
        [JsonPropertyName("_type")]
        public string Type { get; set; }
        /// <summary>
        /// Not serialized; entries are indexed like Text, and a null entry means that character has
        /// no box.
        /// </summary>
        [JsonIgnore]
        public List<RectangleF?> CharacterBoxes { get; set; }

        public string GetText()
        {
            return Text;
        }
        public (float x, float y) GetCenter()
        {
            // Bounds of x 10 to 30 and y 5 to 15 give a center of (20, 10).
            var (minX, maxX, minY, maxY) = Bbox.GetBounds();
            return ((minX + maxX) / 2, (minY + maxY) / 2);
        }
        public float GetWidth()
        {
            var (minX, maxX, minY, maxY) = Bbox.GetBounds();
            return maxX - minX;
        }

        public float GetHeight()
        {
            var (minX, maxX, minY, maxY) = Bbox.GetBounds();
            return maxY - minY;
        }
        public Rectangle? GetPartialBoundingBox(int matchStartIndex, int matchLength)
        {
            if (Bbox == null || string.IsNullOrEmpty(Text))
                return null;

            // Spans that start outside Text, are empty, or run past its end return null instead of
            // a clamped rectangle.
            if (matchStartIndex < 0 || matchStartIndex >= Text.Length)
                return null;

            if (matchLength <= 0 || matchStartIndex + matchLength > Text.Length)
                return null;

            Rectangle? charMappedRect = GetCharacterMappedBoundingBox(matchStartIndex, matchLength);
            if (charMappedRect.HasValue)
            {
                return charMappedRect;
            }

            var (minX, maxX, minY, maxY) = Bbox.GetBounds();

            float width = maxX - minX;
            float height = maxY - minY;

            if (width <= 0 || height <= 0)
                return null;

            float textLength = Text.Length;

            // For Text "Total 12.50" (length 11) with a match at 6 of length 5 and a box from x
            // 100 to 210, the ratios are 6/11 and 11/11, so the slice runs from x 160 to 210 at
            // the full box height.
            float startRatio = matchStartIndex / textLength;
            float endRatio = (matchStartIndex + matchLength) / textLength;

            float partialMinX = minX + width * startRatio;
            float partialMaxX = minX + width * endRatio;

            return CreateRectangle(partialMinX, minY, partialMaxX, maxY);
        }

        public bool TryGetLooseMatchSpan(string query, out int matchStartIndex, out int matchLength, out string matchedText)
        {
            matchStartIndex = 0;
            matchLength = 0;
            matchedText = null;

            if (string.IsNullOrWhiteSpace(query) || string.IsNullOrWhiteSpace(Text))
            {
                return false;
            }

            // The map records, for each kept character, its index in Text, so positions in the
            // normalized string can be turned back into source positions.
            string normalizedText = NormalizeLooseMatch(Text, out List<int> sourceIndexMap);
            if (string.IsNullOrWhiteSpace(normalizedText) || sourceIndexMap == null || sourceIndexMap.Count == 0)
            {
                return false;
            }

            string normalizedQuery = NormalizeLooseMatch(query, out _);
            if (string.IsNullOrWhiteSpace(normalizedQuery))
            {
                return false;
            }

            // Text "Total: 12.50" normalizes to "total1250" with map [0,1,2,3,4,7,8,10,11]; query
            // "12,50" becomes "1250" at 5, its end 8 maps to source 11, giving start 7, length 5
            // and "12.50".
            int normalizedMatchIndex = normalizedText.IndexOf(normalizedQuery, StringComparison.Ordinal);
            if (normalizedMatchIndex < 0)
            {
                return false;
            }

            int normalizedMatchEndIndex = normalizedMatchIndex + normalizedQuery.Length - 1;
            if (normalizedMatchEndIndex < normalizedMatchIndex || normalizedMatchEndIndex >= sourceIndexMap.Count)
            {
                return false;
            }

            int sourceStartIndex = sourceIndexMap[normalizedMatchIndex];
            int sourceEndIndex = sourceIndexMap[normalizedMatchEndIndex];

            // Both ends come from the map, so the span starts and ends on letters or digits and
            // may include punctuation between them.
            if (sourceStartIndex < 0 || sourceEndIndex < sourceStartIndex || sourceEndIndex >= Text.Length)
            {
                return false;
            }

            matchStartIndex = sourceStartIndex;
            matchLength = sourceEndIndex - sourceStartIndex + 1;
            matchedText = Text.Substring(matchStartIndex, matchLength).Trim();

            return matchLength > 0;
        }

        private Rectangle? GetCharacterMappedBoundingBox(int matchStartIndex, int matchLength)
        {
            // Character boxes are used only when there is exactly one per character of Text;
            // otherwise index alignment cannot be assumed and the proportional slice is used.
            if (CharacterBoxes == null || CharacterBoxes.Count != Text.Length)
            {
                return null;
            }

            float minX = float.MaxValue;
            float minY = float.MaxValue;
            float maxX = float.MinValue;
            float maxY = float.MinValue;
            bool foundBox = false;

            int matchEndExclusive = matchStartIndex + matchLength;
            // Builds the union of the matched characters' boxes, skipping missing or zero-size
            // ones; if none remain, null makes the caller fall back to slicing.
            for (int characterIndex = matchStartIndex; characterIndex < matchEndExclusive && characterIndex < CharacterBoxes.Count; characterIndex++)
            {
                RectangleF? characterBox = CharacterBoxes[characterIndex];
                if (!characterBox.HasValue)
                {
                    continue;
                }

                if (characterBox.Value.Width <= 0 || characterBox.Value.Height <= 0)
                {
                    continue;
                }

                minX = Math.Min(minX, characterBox.Value.Left);
                minY = Math.Min(minY, characterBox.Value.Top);
                maxX = Math.Max(maxX, characterBox.Value.Right);
                maxY = Math.Max(maxY, characterBox.Value.Bottom);
                foundBox = true;
            }

            if (!foundBox)
            {
                return null;
            }

            return CreateRectangle(minX, minY, maxX, maxY);
        }

        private static Rectangle CreateRectangle(float minX, float minY, float maxX, float maxY)
        {
            int left = (int)Math.Floor(minX);
            int top = (int)Math.Floor(minY);
            int right = (int)Math.Ceiling(maxX);
            int bottom = (int)Math.Ceiling(maxY);
            // Edges are floored and ceiled outward, and width and height are at least 1, so a span
            // thinner than a pixel still gives a visible rectangle.
            return new Rectangle(left, top, Math.Max(1, right - left), Math.Max(1, bottom - top));
        }

        private static string NormalizeLooseMatch(string value, out List<int> sourceIndexMap)
        {
            sourceIndexMap = new List<int>();
            // Blank input yields an empty string and an empty map, which the callers treat as no
            // match.
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            var builder = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                char current = value[i];
                if (!char.IsLetterOrDigit(current))
                {
                    continue;
                }

                // Only letters and digits are kept, lowercased with invariant culture, so spaces,
                // punctuation and case do not affect matching.
                builder.Append(char.ToLowerInvariant(current));
                sourceIndexMap.Add(i);
            }

            return builder.ToString();
        }
    }
    /// <summary>
    /// Stores four corner points of a quadrilateral; GetBounds reduces them to the axis-aligned box
    /// that contains all four points.
    /// </summary>
    public class BoundingBox
    {
        [JsonPropertyName("x1")]
        public float X1 { get; set; }
        [JsonPropertyName("y1")]
        public float Y1 { get; set; }
        [JsonPropertyName("x2")]
        public float X2 { get; set; }
        [JsonPropertyName("y2")]
        public float Y2 { get; set; }
        [JsonPropertyName("x3")]
        public float X3 { get; set; }
        [JsonPropertyName("y3")]
        public float Y3 { get; set; }
        [JsonPropertyName("x4")]
        public float X4 { get; set; }
        [JsonPropertyName("y4")]
        public float Y4 { get; set; }

        public List<(float x, float y)> ToTupleList()
        {
            return new List<(float x, float y)>
            {
                (X1, Y1), (X2, Y2), (X3, Y3), (X4, Y4)
            };
        }

        public (float minX, float maxX, float minY, float maxY) GetBounds()
        {
            var xs = new[] { X1, X2, X3, X4 };
            var ys = new[] { Y1, Y2, Y3, Y4 };
            return (
                xs.Min(), xs.Max(),
                ys.Min(), ys.Max()
            );
        }
    }
    public class SearchResult
    {
        public TextElement TextElement { get; set; }
        public string MatchedText { get; set; }
        public int MatchStartIndex { get; set; }
        public int MatchLength { get; set; }
        public int PageIndex { get; set; }
        /// <summary>
        /// Defaults to -1 unless a document index is assigned.
        /// </summary>
        public int DocumentIndex { get; set; } = -1;
    }
}
