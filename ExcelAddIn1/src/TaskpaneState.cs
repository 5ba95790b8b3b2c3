/*
 * Plain data classes for view state, nested workbook, then documents, then highlights with their
 * rectangles. The list properties start as empty lists, but their setters accept null.
 * RectangleViewState converts to and from System.Drawing.Rectangle by copying its four integers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace ExcelAddIn1
{
    public sealed class WorkbookViewState
    {
        public int CurrentDocumentIndex { get; set; }

        public int CurrentPage { get; set; }

        /// <summary>
        /// Starts empty, not null, so adding to a new instance works without setup.
        /// </summary>
        public List<DocumentViewState> Documents { get; set; } = new List<DocumentViewState>();
    }

    /// <summary>
    /// Page numbers and indexes carry no range checks here. Any bounds are enforced by
    /// CysaFenWorkbookState.Validate or by callers.
    /// </summary>
    public sealed class DocumentViewState
    {
        public string OriginalPath { get; set; }

        public DocumentType Type { get; set; }

        public int PageCount { get; set; }

        public List<int> KeptPageNumbers { get; set; } = new List<int>();

        public List<HighlightViewState> Highlights { get; set; } = new List<HighlightViewState>();
    }

    public sealed class HighlightViewState
    {
        public int Page { get; set; }

        public RectangleViewState Rect { get; set; }

        public string Color { get; set; }

        public string SnipEndpoint { get; set; }

        public bool IsSumSnip { get; set; }

        public string WorkbookPath { get; set; }

        public string WorksheetName { get; set; }

        public string CellAddress { get; set; }

        public string Note { get; set; }

        public bool IsRedaction { get; set; }

        public bool ShowNoteOnImage { get; set; }

        public string NoteTextColor { get; set; }

        public string NoteBackgroundColor { get; set; }

        /// <summary>
        /// Defaults to 0 when no size is assigned.
        /// </summary>
        public float NoteFontSize { get; set; }

        public bool IsNoteHighlight { get; set; }

        public bool IsTableCellReferenceOverlay { get; set; }

        public int LinkedTableRowCount { get; set; }

        public int LinkedTableColumnCount { get; set; }
    }

    public sealed class RectangleViewState
    {
        public int X { get; set; }

        public int Y { get; set; }

        public int Width { get; set; }

        public int Height { get; set; }

        /// <summary>
        /// Copies the four fields as they are, with no check on negative width or height.
        /// </summary>
        public Rectangle ToRectangle()
        {
            return new Rectangle(X, Y, Width, Height);
        }

        /// <summary>
        /// Converting a Rectangle here and back with ToRectangle returns an equal Rectangle,
        /// because each field is copied one to one.
        /// </summary>
        public static RectangleViewState FromRectangle(Rectangle rect)
        {
            return new RectangleViewState
            {
                X = rect.X,
                Y = rect.Y,
                Width = rect.Width,
                Height = rect.Height
            };
        }
    }
}
