/*
 * Turns a left- or right-button drag on an ImageBox into a rectangle in image pixel coordinates,
 * then passes it with the current OCR endpoint string to a callback. The mouse handlers start,
 * extend and finish the drag in the shared ViewerState, and the paint handler draws the band from
 * that same state. While a drag is active, a timer scrolls the viewer whenever the pointer sits
 * near an edge and extends the selection to match. Escape, whether it arrives as a key event or a
 * raw message, cancels the drag. The public mode methods run their work on the viewer's UI thread,
 * and Dispose unhooks every event and the timer.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Cyotek.Windows.Forms;
using ExcelAddIn1;

namespace ExcelAddIn1
{
    /// <summary>
    /// Handles selection mode and rubber-band selection
    /// </summary>
    public class SelectionHandler : IDisposable
    {
        /// <summary>
        /// Auto-scroll tuning: inside a 40-pixel band at any viewport edge, each 16 ms tick scrolls
        /// between 2 and 28 pixels, with the larger steps closer to or beyond the edge.
        /// </summary>
        private const int AutoScrollEdgeThreshold = 40;
        private const int AutoScrollMinStep = 2;
        private const int AutoScrollMaxStep = 28;
        private const int AutoScrollIntervalMs = 16;

        private readonly ImageBox _imageViewer;
        private readonly ViewerState _state;
        private readonly Action<Rectangle, string> _onSelectionCompleted;
        /// <summary>
        /// Optional predicates checked on a press; when one returns true for the press location,
        /// that press starts no selection.
        /// </summary>
        private readonly Func<Point, bool> _suppressLeftSelectionAtPoint;
        private readonly Func<Point, bool> _suppressRightSelectionAtPoint;
        private readonly Timer _autoScrollTimer;
        /// <summary>
        /// Last client-space pointer position seen during the drag. The timer reuses it so
        /// scrolling continues while the mouse is held still and no MouseMove arrives; when the
        /// flag is false, the timer reads Cursor.Position instead.
        /// </summary>
        private Point _lastMouseClientPoint;
        private bool _hasLastMouseClientPoint;
        private static readonly Color DefaultSelectionBorderColor = Color.FromArgb(0, 120, 212);
        /// <summary>
        /// The default fill is the default border color at alpha 40, so the band is mostly
        /// transparent.
        /// </summary>
        private static readonly Color DefaultSelectionFillColor = Color.FromArgb(40, 0, 120, 212);

        /// <summary>
        /// While true, the mouse, key, message and paint handlers return at once, so no drag starts
        /// or ends and no band is drawn.
        /// </summary>
        public bool InputSuspended { get; set; }

        private string _ocrEndpoint = "/ocr";
        private Color _selectionBorderColor = DefaultSelectionBorderColor;
        private Color _selectionFillColor = DefaultSelectionFillColor;

        /// <summary>
        /// Win32 call used by IsKeyPressed to read the live state of a key.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vKey);

        /// <summary>
        /// Viewer and state are required; the callback and both predicates may be null. The timer
        /// is created stopped and is only started by a press that begins a selection.
        /// </summary>
        public SelectionHandler(
            ImageBox imageViewer,
            ViewerState state,
            Action<Rectangle, string> onSelectionCompleted,
            Func<Point, bool> suppressLeftSelectionAtPoint = null,
            Func<Point, bool> suppressRightSelectionAtPoint = null)
        {
            _imageViewer = imageViewer ?? throw new ArgumentNullException(nameof(imageViewer));
            _state = state ?? throw new ArgumentNullException(nameof(state));
            _onSelectionCompleted = onSelectionCompleted;
            _suppressLeftSelectionAtPoint = suppressLeftSelectionAtPoint;
            _suppressRightSelectionAtPoint = suppressRightSelectionAtPoint;

            _imageViewer.MouseDown += OnMouseDown;
            _imageViewer.MouseMove += OnMouseMove;
            _imageViewer.MouseUp += OnMouseUp;
            _imageViewer.Paint += OnPaint;
            // A Windows Forms timer, so its Tick runs on the UI thread alongside the mouse
            // handlers that share the pointer fields.
            _autoScrollTimer = new Timer
            {
                Interval = AutoScrollIntervalMs
            };
            _autoScrollTimer.Tick += AutoScrollTimer_Tick;
        }

        public void SetOcrEndpoint(string endpoint)
        {
            _ocrEndpoint = endpoint;
        }

        private void OnMouseDown(object sender, MouseEventArgs e)
        {
            if (this.InputSuspended)
            {
                return;
            }

            if (_imageViewer.Image == null) return;

            // Both buttons start a selection the same way; only the predicate consulted differs.
            if (_state.SelectionModeEnabled && e.Button == MouseButtons.Left)
            {
                if (_suppressLeftSelectionAtPoint?.Invoke(e.Location) == true)
                {
                    return;
                }
                // The start point is clamped, so a press in the margin around the image maps to
                // the nearest edge pixel.
                _state.StartSelection(GetImagePointClampedToVisibleBounds(e.Location));
                _imageViewer.Cursor = Cursors.Cross;
                _lastMouseClientPoint = e.Location;
                _hasLastMouseClientPoint = true;
                _autoScrollTimer.Start();
            }
            else if (_state.SelectionModeEnabled && e.Button == MouseButtons.Right)
            {
                if (_suppressRightSelectionAtPoint?.Invoke(e.Location) == true)
                {
                    return;
                }
                _state.StartSelection(GetImagePointClampedToVisibleBounds(e.Location));
                _imageViewer.Cursor = Cursors.Cross;
                _lastMouseClientPoint = e.Location;
                _hasLastMouseClientPoint = true;
                _autoScrollTimer.Start();
            }
        }

        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (this.InputSuspended)
            {
                return;
            }

            if (_state.IsSelecting)
            {
                // The pointer is recorded before scrolling so the timer continues from the same
                // point.
                _lastMouseClientPoint = e.Location;
                _hasLastMouseClientPoint = true;
                // Scrolling happens before the point is mapped, because the client-to-image
                // mapping depends on the scroll offset.
                TryAutoScrollAtPoint(e.Location);
                var imagePoint = GetImagePointClampedToVisibleBounds(e.Location);
                _state.UpdateSelection(imagePoint);
                _imageViewer.Invalidate();
            }
        }

        private void OnMouseUp(object sender, MouseEventArgs e)
        {
            if (this.InputSuspended)
            {
                return;
            }

            if (!_state.IsSelecting) return;

            // A drag the state reports as cancelled ends here without invoking the callback.
            if (_state.SelectionCancelled)
            {
                _state.ResetSelection();
                _autoScrollTimer.Stop();
                _hasLastMouseClientPoint = false;
                _imageViewer.Invalidate();
                return;
            }

            // The release point is applied before IsSelecting is cleared, so the final rectangle
            // includes it.
            var point = GetImagePointClampedToVisibleBounds(e.Location);
            _state.UpdateSelection(point);
            _state.IsSelecting = false;
            _autoScrollTimer.Stop();
            _hasLastMouseClientPoint = false;
            _imageViewer.Cursor = _state.SelectionModeEnabled ? Cursors.Cross : Cursors.Default;

            // A click without movement yields zero width or height and reports nothing. Otherwise
            // the rectangle is intersected with the image bounds, so the callback only receives
            // existing pixels.
            if (_state.SelectionRect.Width > 0 && _state.SelectionRect.Height > 0 && _imageViewer.Image != null)
            {
                var clippedRect = _state.SelectionRect;
                clippedRect.Intersect(new Rectangle(Point.Empty, _imageViewer.Image.Size));

                if (clippedRect.Width > 0 && clippedRect.Height > 0)
                {
                    _onSelectionCompleted?.Invoke(clippedRect, _ocrEndpoint);
                }
            }

            _imageViewer.Invalidate();
        }

        /// <summary>
        /// Returns true only when Escape cancels an active drag, so the caller can mark the key as
        /// handled.
        /// </summary>
        public bool HandleKeyDown(Keys keyCode)
        {
            if (this.InputSuspended)
            {
                return false;
            }

            if (keyCode == Keys.Escape && _state.IsSelecting)
            {
                CancelSelection();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Same as HandleKeyDown, but for a raw WM_KEYDOWN message whose WParam carries the virtual
        /// key code.
        /// </summary>
        public bool HandlePreProcessMessage(ref Message msg)
        {
            if (this.InputSuspended)
            {
                return false;
            }

            const int WM_KEYDOWN = 0x0100;

            if (msg.Msg == WM_KEYDOWN
                && (int)msg.WParam == (int)Keys.Escape
                && _state.IsSelecting)
            {
                CancelSelection();
                return true;
            }

            return false;
        }

        public bool IsSelecting => _state?.IsSelecting == true;

        /// <summary>
        /// May be called from any thread; the work is posted to the viewer's thread when needed.
        /// </summary>
        public void CancelSelection()
        {
            RunOnUiThread(() =>
            {
                _state.CancelSelection();
                _autoScrollTimer.Stop();
                _hasLastMouseClientPoint = false;
                _imageViewer.Invalidate();
            });
        }

        /// <summary>
        /// Turning AutoPan off lets a left drag draw a band instead of panning the image. The
        /// endpoint is stored for the next completed selection.
        /// </summary>
        public void EnableSelectionMode(string endpoint = "/ocr")
        {
            RunOnUiThread(() =>
            {
                _state.SelectionModeEnabled = true;
                _imageViewer.AutoPan = false;
                _ocrEndpoint = endpoint;
                _imageViewer.Cursor = Cursors.Cross;
            });
        }

        /// <summary>
        /// Restores panning and the default cursor and stops auto-scroll.
        /// </summary>
        public void DisableSelectionMode()
        {
            RunOnUiThread(() =>
            {
                _state.SelectionModeEnabled = false;
                _autoScrollTimer.Stop();
                _hasLastMouseClientPoint = false;
                _imageViewer.Cursor = Cursors.Default;
                _imageViewer.AutoPan = true;
            });
        }

        /// <summary>
        /// The border uses baseColor as given, and the fill uses the same RGB at alpha 40. The
        /// change shows on the next paint.
        /// </summary>
        public void SetSelectionVisual(Color baseColor)
        {
            _selectionBorderColor = baseColor;
            _selectionFillColor = Color.FromArgb(40, baseColor);
        }

        public void ResetSelectionVisuals()
        {
            _selectionBorderColor = DefaultSelectionBorderColor;
            _selectionFillColor = DefaultSelectionFillColor;
        }

        private void OnPaint(object sender, PaintEventArgs e)
        {
            if (this.InputSuspended)
            {
                return;
            }

            DrawSelectionBox(e.Graphics);
        }

        private void DrawSelectionBox(Graphics g)
        {
            // The band is drawn only while dragging. SelectionRect is in image coordinates and is
            // converted to client coordinates for drawing.
            if (!_state.IsSelecting || _state.SelectionRect == Rectangle.Empty)
            {
                return;
            }

            var selectionRect = _imageViewer.GetOffsetRectangle(_state.SelectionRect);
            using (var selectionPen = new Pen(_selectionBorderColor, 2))
            {
                g.DrawRectangle(selectionPen, selectionRect);
            }

            using (var selectionBrush = new SolidBrush(_selectionFillColor))
            {
                g.FillRectangle(selectionBrush, selectionRect);
            }
        }

        private bool IsKeyPressed(Keys key)
        {
            // The high bit of the result is set when the key is down at the moment of the call.
            return (GetAsyncKeyState((int)key) & 0x8000) != 0;
        }

        private void RunOnUiThread(Action action)
        {
            if (action == null || _imageViewer == null)
            {
                return;
            }

            // Off the UI thread the action is posted with BeginInvoke and the method returns
            // before it runs. Any exception from BeginInvoke, such as a viewer without a handle,
            // is swallowed, so the call does nothing. On the UI thread the action runs
            // synchronously.
            if (_imageViewer.InvokeRequired)
            {
                try
                {
                    _imageViewer.BeginInvoke(action);
                }
                catch
                {
                }
                return;
            }

            action();
        }

        private void AutoScrollTimer_Tick(object sender, EventArgs e)
        {
            // The timer stops itself once no drag is active, so a leftover start costs at most one
            // tick.
            if (!_state.IsSelecting)
            {
                _autoScrollTimer.Stop();
                return;
            }

            var pointer = _hasLastMouseClientPoint
                ? _lastMouseClientPoint
                : _imageViewer.PointToClient(Cursor.Position);

            // The selection is only updated when the view actually scrolled; otherwise MouseMove
            // has already applied the latest point.
            if (!TryAutoScrollAtPoint(pointer))
            {
                return;
            }

            var imagePoint = GetImagePointClampedToVisibleBounds(pointer);
            _state.UpdateSelection(imagePoint);
            _imageViewer.Invalidate();
        }

        /// <summary>
        /// Maps a client point to an image pixel. The point is first pinned to the image's
        /// on-screen rectangle, then converted with PointToImage, then clamped to the pixel range.
        /// For example, with the image drawn from x 10 to 210, client x 500 becomes 209 and x -5
        /// becomes 10. The variable named left holds the largest allowed x, which is Right - 1 but
        /// not below Left.
        /// </summary>
        private Point GetImagePointClampedToVisibleBounds(Point clientPoint)
        {
            if (_imageViewer?.Image == null)
            {
                return clientPoint;
            }

            var imageClientRect = _imageViewer.GetOffsetRectangle(new Rectangle(Point.Empty, _imageViewer.Image.Size));
            // When the drawn image has no area, the client clamp is skipped and only the
            // image-space clamp applies.
            if (imageClientRect.Width <= 0 || imageClientRect.Height <= 0)
            {
                return ClampToImageBounds(_imageViewer.PointToImage(clientPoint));
            }

            var left = Math.Max(imageClientRect.Left, imageClientRect.Right - 1);
            var clampedX = Math.Max(imageClientRect.Left, Math.Min(left, clientPoint.X));

            var top = Math.Max(imageClientRect.Top, imageClientRect.Bottom - 1);
            var clampedY = Math.Max(imageClientRect.Top, Math.Min(top, clientPoint.Y));

            var clampedClientPoint = new Point(clampedX, clampedY);
            return ClampToImageBounds(_imageViewer.PointToImage(clampedClientPoint));
        }

        /// <summary>
        /// Limits a point to 0..Width-1 and 0..Height-1. For a 100-pixel-wide image, x 150 becomes
        /// 99 and x -3 becomes 0; a zero-size image gives 0.
        /// </summary>
        private Point ClampToImageBounds(Point point)
        {
            if (_imageViewer?.Image == null)
            {
                return point;
            }

            var maxX = Math.Max(0, _imageViewer.Image.Width - 1);
            var maxY = Math.Max(0, _imageViewer.Image.Height - 1);
            var clampedX = Math.Max(0, Math.Min(maxX, point.X));
            var clampedY = Math.Max(0, Math.Min(maxY, point.Y));

            return new Point(clampedX, clampedY);
        }

        /// <summary>
        /// Returns true only when the scroll position actually changed. AutoScrollPosition reads
        /// back negative, so it is negated here, and it is written as a positive offset. The limit
        /// is taken as Maximum - LargeChange, floored at 0.
        /// </summary>
        private bool TryAutoScrollAtPoint(Point clientPoint)
        {
            if (!_state.IsSelecting)
            {
                return false;
            }

            var viewportWidth = _imageViewer.ClientSize.Width;
            var viewportHeight = _imageViewer.ClientSize.Height;

            int deltaX = ComputeEdgeScrollDelta(clientPoint.X, viewportWidth);
            int deltaY = ComputeEdgeScrollDelta(clientPoint.Y, viewportHeight);

            if (deltaX == 0 && deltaY == 0)
            {
                return false;
            }

            var currentX = -_imageViewer.AutoScrollPosition.X;
            var currentY = -_imageViewer.AutoScrollPosition.Y;
            var maxX = Math.Max(0, _imageViewer.HorizontalScroll.Maximum - _imageViewer.HorizontalScroll.LargeChange);
            var maxY = Math.Max(0, _imageViewer.VerticalScroll.Maximum - _imageViewer.VerticalScroll.LargeChange);

            var nextX = Math.Min(Math.Max(currentX + deltaX, 0), maxX);
            var nextY = Math.Min(Math.Max(currentY + deltaY, 0), maxY);

            if (nextX == currentX && nextY == currentY)
            {
                return false;
            }

            _imageViewer.AutoScrollPosition = new Point(nextX, nextY);
            return true;
        }

        /// <summary>
        /// Returns a negative step near the start edge, a positive step near the far edge, and 0
        /// between them. At the start edge, pos 0 or below gives -28, pos 20 gives -(2+13) = -15,
        /// and pos 40 gives -2. With extent 500, pos 460 gives 2, pos 480 gives 15, and pos 540 or
        /// beyond gives 28. The start band is tested first, so in a viewport 80 pixels wide or less
        /// a point in both bands scrolls toward the start.
        /// </summary>
        private static int ComputeEdgeScrollDelta(int pos, int extent)
        {
            if (pos <= AutoScrollEdgeThreshold)
            {
                var intensity = 1f - (Math.Max(0f, pos) / AutoScrollEdgeThreshold);
                return -(AutoScrollMinStep + (int)(intensity * (AutoScrollMaxStep - AutoScrollMinStep)));
            }

            if (pos >= extent - AutoScrollEdgeThreshold)
            {
                float overflow = pos - (extent - AutoScrollEdgeThreshold);
                var intensity = Math.Min(1f, overflow / AutoScrollEdgeThreshold);
                return AutoScrollMinStep + (int)(intensity * (AutoScrollMaxStep - AutoScrollMinStep));
            }

            return 0;
        }

        /// <summary>
        /// Stops and disposes the timer and detaches the four viewer handlers. The viewer itself is
        /// left to its owner.
        /// </summary>
        public void Dispose()
        {
            _autoScrollTimer.Stop();
            _autoScrollTimer.Tick -= AutoScrollTimer_Tick;
            _autoScrollTimer.Dispose();

            _imageViewer.MouseDown -= OnMouseDown;
            _imageViewer.MouseMove -= OnMouseMove;
            _imageViewer.MouseUp -= OnMouseUp;
            _imageViewer.Paint -= OnPaint;
        }
    }
}
