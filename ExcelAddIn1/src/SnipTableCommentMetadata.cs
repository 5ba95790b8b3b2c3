using System;
using System.Collections.Generic;
using System.Globalization;

namespace ExcelAddIn1
{
    /// <summary>
    /// Reads the table-snip line of an older cell comment. The line reads
    /// "#snipTable: endpoint|b1,b2,..." where the b values are the table's column boundaries as
    /// fractions of the snip width, written with invariant culture.
    /// </summary>
    internal static class SnipTableCommentMetadata
    {
        private const string Marker = "#snipTable:";

        /// <summary>
        /// False when the comment has no table-snip line or the line names no endpoint. The
        /// boundaries are never null: a missing or unreadable list gives an empty array, and
        /// values outside 0..1 are dropped.
        /// </summary>
        public static bool TryExtractFromComment(string commentText, out string tableSnipEndpoint, out float[] normalizedBoundaries)
        {
            tableSnipEndpoint = null;
            normalizedBoundaries = Array.Empty<float>();

            if (string.IsNullOrWhiteSpace(commentText))
            {
                return false;
            }

            int markerIndex = commentText.IndexOf(Marker, StringComparison.OrdinalIgnoreCase);
            if (markerIndex < 0)
            {
                return false;
            }

            string tail = commentText.Substring(markerIndex + Marker.Length);
            int lineBreak = tail.IndexOfAny(new[] { '\r', '\n' });
            if (lineBreak >= 0)
            {
                tail = tail.Substring(0, lineBreak);
            }

            string[] parts = tail.Split(new[] { '|' }, 2);
            string endpoint = parts[0].Trim();
            if (endpoint.Length == 0)
            {
                return false;
            }

            var boundaries = new List<float>();
            if (parts.Length > 1)
            {
                foreach (string part in parts[1].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (float.TryParse(part.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float value)
                        && value >= 0f && value <= 1f)
                    {
                        boundaries.Add(value);
                    }
                }
            }

            boundaries.Sort();
            tableSnipEndpoint = endpoint;
            normalizedBoundaries = boundaries.ToArray();
            return true;
        }
    }
}
