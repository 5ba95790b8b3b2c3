/*
 * Models table column dividers as polylines in normalized 0..1 image coordinates, each giving x as
 * a function of y. Separators can be built from straight x positions, copied, or normalized from a
 * drawn stroke. TryValidateAndOrder produces the sorted, normalized, non-touching list that
 * GetColumnIndex and GetHorizontalExtents assume. ToStraightBoundaries turns that list back into
 * plain x values when every divider is vertical.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace ExcelAddIn1
{
    /// <summary>
    /// A user-drawn vertical column boundary. Points use image coordinates normalized to 0..1.
    /// </summary>
    public sealed class TableColumnSeparator
    {
        public List<PointF> Points { get; set; } = new List<PointF>();
    }

    public static class TableColumnSeparatorGeometry
    {
        /// <summary>
        /// Minimum gap between neighboring separators at the same y; anything smaller counts as
        /// touching.
        /// </summary>
        private const float CoordinateTolerance = 0.000001f;

        /// <summary>
        /// Drops values that are non-finite, at or below 0, at or above 1, or duplicated, then
        /// sorts them. For example, {0.5, 0.2, 0.5, 1.2} gives vertical lines at 0.2 and 0.5, and
        /// null gives an empty list.
        /// </summary>
        public static List<TableColumnSeparator> FromBoundaries(IReadOnlyList<float> boundaries)
        {
            return (boundaries ?? Array.Empty<float>())
                .Where(x => IsFinite(x) && x > 0 && x < 1)
                .Distinct()
                .OrderBy(x => x)
                .Select(x => new TableColumnSeparator
                {
                    Points = new List<PointF>
                    {
                        new PointF(x, 0),
                        new PointF(x, 1)
                    }
                })
                .ToList();
        }

        /// <summary>
        /// Each clone gets its own point list, so editing a copy leaves the source unchanged. Null
        /// entries stay null, and a null point list becomes empty.
        /// </summary>
        public static List<TableColumnSeparator> Clone(IReadOnlyList<TableColumnSeparator> separators)
        {
            return (separators ?? Array.Empty<TableColumnSeparator>())
                .Select(separator => separator == null
                    ? null
                    : new TableColumnSeparator
                    {
                        Points = separator.Points != null ? new List<PointF>(separator.Points) : new List<PointF>()
                    })
                .ToList();
        }

        /// <summary>
        /// Rejects null, fewer than two points, or any point with x not strictly inside (0,1) or y
        /// outside [0,1]. Points with identical y merge into one at their mean x and are sorted top
        /// to bottom, so at least two distinct y values are needed. The ends are then extended
        /// straight to y 0 and y 1. For example, (0.3,0.2), (0.5,0.2), (0.4,0.8) becomes (0.4,0),
        /// (0.4,0.2), (0.4,0.8), (0.4,1).
        /// </summary>
        public static TableColumnSeparator NormalizeStroke(IReadOnlyList<PointF> points)
        {
            if (points == null || points.Count < 2 || points.Any(p =>
                !IsFinite(p.X) || !IsFinite(p.Y) || p.X <= 0 || p.X >= 1 || p.Y < 0 || p.Y > 1))
            {
                return null;
            }

            var normalized = points
                .GroupBy(p => p.Y)
                .OrderBy(group => group.Key)
                .Select(group => new PointF((float)group.Average(p => (double)p.X), group.Key))
                .ToList();

            if (normalized.Count < 2)
            {
                return null;
            }

            if (normalized[0].Y > 0)
            {
                normalized.Insert(0, new PointF(normalized[0].X, 0));
            }

            if (normalized[normalized.Count - 1].Y < 1)
            {
                normalized.Add(new PointF(normalized[normalized.Count - 1].X, 1));
            }

            return new TableColumnSeparator { Points = normalized };
        }

        /// <summary>
        /// One bad stroke fails the whole call with an empty list. After normalization every
        /// separator starts at y 0, so sorting by Points[0].X orders them at the top edge. Each
        /// adjacent pair is then compared at every vertex y of either line; both lines are linear
        /// between those y values, so a positive gap at each one means a positive gap everywhere.
        /// </summary>
        public static bool TryValidateAndOrder(IReadOnlyList<TableColumnSeparator> separators, out List<TableColumnSeparator> ordered, out string error)
        {
            ordered = new List<TableColumnSeparator>();
            error = null;

            foreach (var separator in separators ?? Array.Empty<TableColumnSeparator>())
            {
                var normalized = NormalizeStroke(separator?.Points);
                if (normalized == null)
                {
                    ordered.Clear();
                    error = "Draw a line inside the image with some vertical movement.";
                    return false;
                }

                ordered.Add(normalized);
            }

            ordered = ordered.OrderBy(separator => separator.Points[0].X).ToList();
            for (int i = 1; i < ordered.Count; i++)
            {
                var left = ordered[i - 1];
                var right = ordered[i];
                foreach (var y in left.Points.Concat(right.Points).Select(p => p.Y).Distinct())
                {
                    if (GetXAtY(right, y) - GetXAtY(left, y) <= CoordinateTolerance)
                    {
                        ordered.Clear();
                        error = "Column lines cannot cross or touch. The change was undone.";
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Expects points sorted by y ascending. y above the first point or below the last returns
        /// that end's x; otherwise x is interpolated linearly. For example, points (0.4,0) and
        /// (0.6,1) at y 0.25 give 0.45. Equal neighboring y values return the later point's x.
        /// </summary>
        public static float GetXAtY(TableColumnSeparator separator, float y)
        {
            var points = separator?.Points;
            if (points == null || points.Count == 0)
            {
                throw new ArgumentException("A separator must contain points.", nameof(separator));
            }

            if (!IsFinite(y))
            {
                throw new ArgumentOutOfRangeException(nameof(y));
            }

            if (y <= points[0].Y)
            {
                return points[0].X;
            }

            for (int i = 1; i < points.Count; i++)
            {
                var current = points[i];
                if (y <= current.Y)
                {
                    var previous = points[i - 1];
                    var ySpan = current.Y - previous.Y;
                    return ySpan <= 0 ? current.X : previous.X + (current.X - previous.X) * (y - previous.Y) / ySpan;
                }
            }

            return points[points.Count - 1].X;
        }

        /// <summary>
        /// Counts the separators lying strictly left of x at height y, assuming they are ordered.
        /// An x exactly on a line belongs to the column on its left, and two separators give
        /// indices 0 to 2.
        /// </summary>
        public static int GetColumnIndex(IReadOnlyList<TableColumnSeparator> separators, float x, float y)
        {
            var index = 0;
            while (separators != null && index < separators.Count && x > GetXAtY(separators[index], y))
            {
                index++;
            }

            return index;
        }

        /// <summary>
        /// Column n lies between separators n-1 and n; column 0 starts at 0 and the last column
        /// ends at 1. The y range is swapped if reversed and clamped to 0..1. The left edge takes
        /// the left line's smallest x over the band and the right edge the right line's largest x,
        /// so slanted lines widen the span.
        /// </summary>
        public static void GetHorizontalExtents(
            IReadOnlyList<TableColumnSeparator> separators,
            int column,
            float yStart,
            float yEnd,
            out float left,
            out float right)
        {
            var separatorCount = separators?.Count ?? 0;
            if (column < 0 || column > separatorCount)
            {
                throw new ArgumentOutOfRangeException(nameof(column));
            }

            if (!IsFinite(yStart) || !IsFinite(yEnd))
            {
                throw new ArgumentOutOfRangeException(nameof(yStart));
            }

            var top = Math.Max(0, Math.Min(1, Math.Min(yStart, yEnd)));
            var bottom = Math.Max(0, Math.Min(1, Math.Max(yStart, yEnd)));
            left = column == 0
                ? 0
                : GetExtremeX(separators[column - 1], top, bottom, true);
            right = column == separatorCount
                ? 1
                : GetExtremeX(separators[column], top, bottom, false);
        }

        /// <summary>
        /// Returns null if validation fails or any separator is not exactly vertical; otherwise
        /// returns the sorted x positions, matching what FromBoundaries accepts.
        /// </summary>
        public static List<float> ToStraightBoundaries(IReadOnlyList<TableColumnSeparator> separators)
        {
            if (!TryValidateAndOrder(separators, out var ordered, out _))
            {
                return null;
            }

            var boundaries = new List<float>();
            foreach (var separator in ordered)
            {
                var x = separator.Points[0].X;
                if (separator.Points.Any(point => point.X != x))
                {
                    return null;
                }

                boundaries.Add(x);
            }

            return boundaries;
        }

        private static float GetExtremeX(TableColumnSeparator separator, float top, float bottom, bool minimum)
        {
            // Candidates are the vertices strictly inside the band plus the interpolated x at both
            // band edges. Since the line is straight between vertices, its extreme over the band
            // is among these points.
            var candidates = separator.Points
                .Where(p => p.Y > top && p.Y < bottom)
                .Select(p => p.X)
                .Concat(new[] { GetXAtY(separator, top), GetXAtY(separator, bottom) });
            return minimum ? candidates.Min() : candidates.Max();
        }

        private static bool IsFinite(float value)
        {
            // Excludes NaN and both infinities.
            return !(float.IsNaN(value) || float.IsInfinity(value));
        }
    }
}
