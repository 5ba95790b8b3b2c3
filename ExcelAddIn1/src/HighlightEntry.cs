using System;
using System.Collections.Generic;
using System.Drawing;

namespace ExcelAddIn1
{
    /// <summary>
    /// One box drawn on a document page: a snip linked to a cell, a note, a redaction, a table
    /// overlay or a search hit. Page is one-based; Rect is in page image pixels.
    /// </summary>
    public class HighlightEntry
    {
        public string SnipId { get; set; }
        public int Page { get; set; }
        public Rectangle Rect { get; set; }
        public Color Color { get; set; }
        public string SnipEndpoint { get; set; }
        public string TableSnipEndpoint { get; set; }
        public bool IsSumSnip { get; set; }
        public bool IsRedaction { get; set; }
        public bool IsNoteHighlight { get; set; }
        public bool IsSearchHighlight { get; set; }
        public bool IsTableCellReferenceOverlay { get; set; }
        public bool ShowNoteOnImage { get; set; }
        public bool IsReviewed { get; set; }

        public string WorkbookPath { get; set; }
        public string WorksheetName { get; set; }
        public string WorksheetCodeName { get; set; }
        public string CellAddress { get; set; }
        public string AnchorName { get; set; }

        public string Note { get; set; }
        public Color NoteTextColor { get; set; } = Utils.DefaultNoteTextColor;
        public Color NoteBackgroundColor { get; set; } = Utils.DefaultNoteBackgroundColor;
        public float NoteFontSize { get; set; } = 12f;

        public int LinkedTableRowCount { get; set; }
        public int LinkedTableColumnCount { get; set; }
        public float[] NormalizedColumnBoundaries { get; set; } = Array.Empty<float>();
        public List<TableColumnSeparator> NormalizedColumnSeparators { get; set; } = new List<TableColumnSeparator>();

        public DateTime? ReviewedUtc { get; set; }
        public string ReviewedBy { get; set; }
        public string ExtractedBy { get; set; }
        public string TaskId { get; set; }
        public string ReviewStatus { get; set; } = SnipReviewStatus.Open;
        public List<SnipReviewComment> ReviewComments { get; set; } = new List<SnipReviewComment>();

        /// <summary>True when the box points at a worksheet cell (sheet and address both set).</summary>
        public bool HasLinkedCell => !string.IsNullOrWhiteSpace(CellAddress) && !string.IsNullOrWhiteSpace(WorksheetName);

        /// <summary>Gives the box a new id when it has none; an existing id is kept.</summary>
        public void EnsureSnipId()
        {
            if (string.IsNullOrWhiteSpace(SnipId))
            {
                SnipId = Guid.NewGuid().ToString("N");
            }
        }
    }
}
