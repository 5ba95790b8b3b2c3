/*
 * Holds the mutable state of an image viewer's drag selection and zoom. StartSelection records the
 * anchor, and UpdateSelection rebuilds a normalized rectangle from it through Utils.GetRectangle
 * while a drag is active. ResetSelection and CancelSelection both clear the drag and differ only
 * in the SelectionCancelled flag they leave.
 */
using System.Drawing;
using ExcelAddIn1;

namespace ExcelAddIn1
{
    public class ViewerState
    {
        public bool IsSelecting { get; set; }
        public bool SelectionModeEnabled { get; set; }
        public bool SelectionCancelled { get; set; }
        public Point SelectionStart { get; set; } = Point.Empty;
        public Rectangle SelectionRect { get; set; } = Rectangle.Empty;
        public float ZoomFactor { get; set; } = 1.0f;
        public bool DocumentInitialized { get; set; } = false;

        public void ResetSelection()
        {
            IsSelecting = false;
            SelectionRect = Rectangle.Empty;
            SelectionStart = Point.Empty;
            SelectionCancelled = false;
        }

        public void CancelSelection()
        {
            IsSelecting = false;
            SelectionRect = Rectangle.Empty;
            SelectionStart = Point.Empty;
            SelectionCancelled = true;
        }

        public void StartSelection(Point startPoint)
        {
            IsSelecting = true;
            SelectionCancelled = false;
            SelectionStart = startPoint;
            // The rectangle starts empty, so an earlier selection is not reused before the first
            // update.
            SelectionRect = Rectangle.Empty;
        }

        public void UpdateSelection(Point currentPoint)
        {
            // Updates outside an active drag are ignored, so calls before StartSelection or after
            // a reset or cancel leave SelectionRect empty.
            if (IsSelecting)
            {
                SelectionRect = Utils.GetRectangle(SelectionStart, currentPoint);
            }
        }
    }
}
