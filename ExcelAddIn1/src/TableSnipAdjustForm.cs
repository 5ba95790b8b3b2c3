/*
 * Shows a private copy of a bitmap zoomed into a picture box and lets the user place column
 * separators over it, each a polyline stored in normalized 0–1 image coordinates. Mouse handlers
 * run the gestures: a left click adds a separator at the clicked X, a left drag on an existing
 * line moves it, a drag with Draw line checked records a freehand stroke, and a right-click
 * removes a line. Every change passes through ApplyCandidate, which keeps a candidate list only if
 * TableColumnSeparatorGeometry.TryValidateAndOrder accepts it and otherwise shows the reason as a
 * timed hint. Drag and draw share the gesture fields, which EndGesture resets and CancelGesture
 * rolls back on Escape, lost capture, resize, mode toggles or Clear. After the dialog closes,
 * callers read GetNormalizedColumnSeparators and FirstRowIsHeader.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace ExcelAddIn1
{
    internal sealed class TableSnipAdjustForm : Form
    {
        /// <summary>
        /// Owned by this form and disposed in Dispose; its pixel width also sets the horizontal
        /// margin that keeps separators off the image edges.
        /// </summary>
        private readonly Bitmap _previewBitmap;
        private readonly PictureBox _previewBox;
        private readonly Label _hintLabel;
        private readonly Button _clearButton;
        private readonly CheckBox _drawLineCheck;
        private readonly Button _extractButton;
        private readonly Button _cancelButton;
        private readonly CheckBox _firstRowHeaderCheck;
        /// <summary>
        /// Committed separators, held in the order TryValidateAndOrder returned; ApplyCandidate
        /// replaces the whole list rather than editing entries.
        /// </summary>
        private readonly List<TableColumnSeparator> _columnSeparators = new List<TableColumnSeparator>();
        /// <summary>
        /// Normalized points of the stroke being drawn; only meaningful while _isDrawingLine is
        /// set.
        /// </summary>
        private readonly List<PointF> _strokePoints = new List<PointF>();
        /// <summary>
        /// Clears a gesture hint after four seconds; ShowGestureHint restarts it so each new hint
        /// gets the full interval.
        /// </summary>
        private readonly Timer _hintTimer = new Timer { Interval = 4000 };
        /// <summary>
        /// Clone taken when a drag starts; every move offsets this copy, so offsets never compound,
        /// and it is restored on cancel or on a rejected drop.
        /// </summary>
        private List<TableColumnSeparator> _gestureSnapshot;
        /// <summary>
        /// While set, this message replaces the line count in the hint label.
        /// </summary>
        private string _gestureHint;
        private bool _isDrawingLine;
        private bool _isDraggingLine;
        private int _draggingLineIndex = -1;
        /// <summary>
        /// Normalized X where the drag began; each move's offset is measured from here.
        /// </summary>
        private float _dragStartX;
        /// <summary>
        /// Client-pixel distance from a segment that still counts as hitting the line, shared by
        /// drag start, right-click removal and the hover cursor.
        /// </summary>
        private const int LineHitThresholdPx = 10;
        /// <summary>
        /// Minimum vertical extent, in displayed pixels, that a freehand stroke needs to be
        /// accepted.
        /// </summary>
        private const int MinimumStrokeHeightPx = 6;
        private static readonly Font InstructionFont = new Font(
            "Segoe UI", 10f, FontStyle.Regular);
        private static readonly Font ButtonFont = new Font(
            "Segoe UI",
            10f,
            FontStyle.Regular);

        public TableSnipAdjustForm(Bitmap previewBitmap, IReadOnlyList<TableColumnSeparator> initialSeparators = null)
        {
            if (previewBitmap == null) throw new ArgumentNullException("previewBitmap");

            // The copy lets the caller dispose its own bitmap independently.
            _previewBitmap = new Bitmap(previewBitmap);
            // Initial separators are taken all or nothing: if the list fails validation the form
            // starts with no lines.
            if (TableColumnSeparatorGeometry.TryValidateAndOrder(initialSeparators, out List<TableColumnSeparator> valid, out _))
                _columnSeparators.AddRange(valid);
            Text = "Table Snip - Adjust Columns";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = false;
            MaximizeBox = true;
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = SystemFonts.MessageBoxFont;
            MinimumSize = GetResponsiveMinimumSize();
            ClientSize = GetResponsiveClientSize(_previewBitmap);
            WindowIconHelper.Apply(this);

            TableLayoutPanel root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(10)
            };
            // The hint and button rows size to their content and the preview row takes all
            // remaining height.
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(root);

            _hintLabel = new Label
            {
                AutoSize = true,
                Font = InstructionFont,
                Text =
                    "Click to add column lines. Right-click a line to remove. Press Extract to continue.\n" +
                    "If no lines are drawn, the selection is extracted as one column."
            };
            root.Controls.Add(_hintLabel, 0, 0);
            // Limiting the label's width to the panel's inner width (height 0 means unlimited)
            // makes the auto-sized label wrap; Math.Max keeps the width positive when the panel is
            // collapsed.
            root.Resize += delegate
            {
                _hintLabel.MaximumSize = new Size(Math.Max(1, root.ClientSize.Width - root.Padding.Horizontal), 0);
            };

            // The FixedSingle border is also what ApplyTheme checks to skip this panel, so the
            // light gray behind the letterboxed image stays in every theme.
            Panel previewFrame = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = false,
                BackColor = Color.FromArgb(245, 245, 245),
                BorderStyle = BorderStyle.FixedSingle
            };
            root.Controls.Add(previewFrame, 0, 1);

            _previewBox = new PictureBox
            {
                Image = _previewBitmap,
                SizeMode = PictureBoxSizeMode.Zoom,
                Dock = DockStyle.Fill,
                Cursor = Cursors.Cross
            };
            _previewBox.MouseDown += PreviewBox_MouseDown;
            _previewBox.MouseMove += PreviewBox_MouseMove;
            _previewBox.MouseUp += PreviewBox_MouseUp;
            // Losing capture mid-gesture aborts it, so no drag or stroke is left half done.
            _previewBox.MouseCaptureChanged += delegate { if (!_previewBox.Capture) CancelGesture(); };
            _previewBox.Paint += PreviewBox_Paint;
            // A resize changes how client points map to normalized ones, so a gesture in progress
            // is cancelled rather than continued on the new scale.
            _previewBox.Resize += delegate { CancelGesture(); _previewBox.Invalidate(); };
            previewFrame.Controls.Add(_previewBox);

            // Right-to-left flow puts the first control added at the right edge, giving Extract,
            // Cancel, Clear Lines and then the checkboxes from right to left.
            FlowLayoutPanel buttonHost = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true,
                WrapContents = true
            };
            root.Controls.Add(buttonHost, 0, 2);

            _extractButton = new Button
            {
                Text = "Extract",
                DialogResult = DialogResult.OK,
                AutoSize = true,
                Margin = new Padding(8, 12, 0, 0),
                Font = ButtonFont,
                MinimumSize = new Size(110, 36),
                Padding = new Padding(10, 4, 10, 4)
            };
            _cancelButton = new Button
            {
                Text = "Cancel",
                DialogResult = DialogResult.Cancel,
                AutoSize = true,
                Margin = new Padding(8, 12, 0, 0),
                Font = ButtonFont,
                MinimumSize = new Size(110, 36),
                Padding = new Padding(10, 4, 10, 4)
            };
            _clearButton = new Button
            {
                Text = "Clear Lines",
                AutoSize = true,
                Margin = new Padding(8, 12, 0, 0),
                Font = ButtonFont,
                MinimumSize = new Size(120, 36),
                Padding = new Padding(10, 4, 10, 4)
            };
            _clearButton.Click += delegate
            {
                // Cancelling first matters: done after the clear, a drag rollback would restore
                // the snapshot and bring the lines back.
                CancelGesture();
                ClearGestureHint();
                _columnSeparators.Clear();
                _previewBox.Invalidate();
                UpdateLineCountText();
            };
            _drawLineCheck = new CheckBox
            {
                Text = "Draw line",
                AutoSize = true,
                Margin = new Padding(8, 18, 8, 0),
                Font = ButtonFont
            };
            // Switching mode mid-gesture cancels it so a drag cannot turn into a stroke or the
            // reverse.
            _drawLineCheck.CheckedChanged += delegate
            {
                CancelGesture();
                ClearGestureHint();
                _previewBox.Cursor = Cursors.Cross;
                UpdateLineCountText();
            };

            _firstRowHeaderCheck = new CheckBox
            {
                Text = "First row is header",
                AutoSize = true,
                Margin = new Padding(0, 18, 8, 0),
                Font = ButtonFont
            };

            buttonHost.Controls.Add(_extractButton);
            buttonHost.Controls.Add(_cancelButton);
            buttonHost.Controls.Add(_clearButton);
            buttonHost.Controls.Add(_drawLineCheck);
            buttonHost.Controls.Add(_firstRowHeaderCheck);

            // Enter accepts and Esc cancels; ProcessCmdKey takes Esc first while a gesture is
            // active.
            AcceptButton = _extractButton;
            CancelButton = _cancelButton;

            // Runs once the window is shown, so its final size is clamped to the working area and
            // recentered.
            Shown += delegate
            {
                EnsureWindowFitsWorkingArea();
            };

            DialogWindowStateManager.Attach(this, null);

            // When the hint expires, the label goes back to the line count.
            _hintTimer.Tick += delegate
            {
                ClearGestureHint();
                UpdateLineCountText();
            };

            UpdateLineCountText();
        }

        /// <summary>
        /// Example: a 1920×1040 working area gives min(700, max(520, 1840)) = 700 by min(480,
        /// max(360, 960)) = 480; a 600×500 area gives 520 by 420.
        /// </summary>
        private static Size GetResponsiveMinimumSize()
        {
            Rectangle screen = GetSafeWorkingArea();
            return new Size(
                Math.Min(700, Math.Max(520, screen.Width - 80)),
                Math.Min(480, Math.Max(360, screen.Height - 80)));
        }

        /// <summary>
        /// Preferred size is the bitmap plus room for chrome, held between 700×480 and 1300×900,
        /// then fitted to the screen but not below 520×360. Example: a 400×200 bitmap on 1920×1040
        /// gives max(700, 520) = 700 by max(480, 380) = 480.
        /// </summary>
        private static Size GetResponsiveClientSize(Bitmap previewBitmap)
        {
            Rectangle screen = GetSafeWorkingArea();
            int preferredWidth = Math.Max(700, Math.Min(1300, (previewBitmap?.Width ?? 700) + 120));
            int preferredHeight = Math.Max(480, Math.Min(900, (previewBitmap?.Height ?? 480) + 180));
            return new Size(
                Math.Max(520, Math.Min(preferredWidth, screen.Width - 120)),
                Math.Max(360, Math.Min(preferredHeight, screen.Height - 120)));
        }

        /// <summary>
        /// The window is shrunk to 24 pixels inside the working area but never below MinimumSize,
        /// then centered; Max(0, …) pins it to the top-left when it is still larger than the
        /// screen.
        /// </summary>
        private void EnsureWindowFitsWorkingArea()
        {
            Rectangle screen = GetSafeWorkingArea();
            Size = new Size(
                Math.Max(MinimumSize.Width, Math.Min(Width, screen.Width - 24)),
                Math.Max(MinimumSize.Height, Math.Min(Height, screen.Height - 24)));
            Location = new Point(
                screen.Left + Math.Max(0, (screen.Width - Width) / 2),
                screen.Top + Math.Max(0, (screen.Height - Height) / 2));
        }

        /// <summary>
        /// Any failure reading the primary screen falls back to a 1024×768 area at the origin.
        /// </summary>
        private static Rectangle GetSafeWorkingArea()
        {
            try
            {
                return Screen.PrimaryScreen.WorkingArea;
            }
            catch
            {
                return new Rectangle(0, 0, 1024, 768);
            }
        }

        /// <summary>
        /// Returns a clone, so the caller cannot change the form's list through the result.
        /// </summary>
        public IReadOnlyList<TableColumnSeparator> GetNormalizedColumnSeparators()
        {
            return TableColumnSeparatorGeometry.Clone(_columnSeparators);
        }

        public bool FirstRowIsHeader => _firstRowHeaderCheck?.Checked ?? false;

        /// <summary>
        /// A custom back color overrides only the general background; panels and buttons still
        /// follow useDark.
        /// </summary>
        public void ApplyTheme(bool useDark, Color? customBackColor = null)
        {
            Color back = customBackColor ?? (useDark ? ColorTranslator.FromHtml("#212121") : SystemColors.Control);
            Color fore = useDark ? Color.WhiteSmoke : SystemColors.ControlText;
            Color panel = useDark ? ColorTranslator.FromHtml("#2b2b2b") : SystemColors.Control;
            Color buttonBack = useDark ? Color.FromArgb(60, 60, 60) : SystemColors.Control;

            // Walks the control tree recursively; a skipped control's children are not visited
            // either.
            void Apply(Control ctl)
            {
                // The picture box and the bordered preview frame keep their own colors so the
                // preview looks the same in both themes.
                if (ctl is PictureBox) return;
                if (ctl is Panel pnl && pnl.BorderStyle == BorderStyle.FixedSingle) return;

                // TableLayoutPanel and FlowLayoutPanel derive from Panel, so every remaining panel
                // gets the panel color; the form, labels and checkboxes get the general
                // background.
                if (ctl is TableLayoutPanel || ctl is FlowLayoutPanel || ctl is Panel)
                    ctl.BackColor = panel;
                else if (ctl is Button)
                    ctl.BackColor = buttonBack;
                else
                    ctl.BackColor = back;

                ctl.ForeColor = fore;
                foreach (Control ctrl in ctl.Controls) Apply(ctrl);
            }

            Apply(this);
            _previewBox.Invalidate();
        }

        private void PreviewBox_MouseDown(object sender, MouseEventArgs e)
        {
            ClearGestureHint();
            UpdateLineCountText();

            // Clicks in the letterbox bars outside the displayed image are ignored for every
            // button, because mapping is done without clamping here.
            if (!TryMapClientPointToNormalized(e.Location, false, out PointF point)) return;

            int hitIndex = FindNearestLineIndex(e.Location, out float distance);
            bool onLine = hitIndex >= 0 && distance <= LineHitThresholdPx;
            if (e.Button == MouseButtons.Right)
            {
                // A right-click away from any line does nothing; on a line it first ends any drag
                // or stroke, then removes that separator.
                if (!onLine) return;
                CancelGesture();
                _columnSeparators.RemoveAt(hitIndex);
            }
            else if (e.Button == MouseButtons.Left)
            {
                // A line can be dragged only while Draw line is unchecked; in draw mode a press on
                // a line starts a stroke instead.
                if (onLine && !_drawLineCheck.Checked)
                {
                    _gestureSnapshot = TableColumnSeparatorGeometry.Clone(_columnSeparators);
                    _dragStartX = point.X;
                    _draggingLineIndex = hitIndex;
                    _isDraggingLine = true;
                    _previewBox.Cursor = Cursors.SizeWE;
                }
                else if (_drawLineCheck.Checked)
                {
                    _strokePoints.Clear();
                    _strokePoints.Add(point);
                    _isDrawingLine = true;
                }
                else
                {
                    // A plain click builds a one-boundary separator at the clicked X and offers it
                    // with the existing ones; if validation rejects it, the list stays unchanged
                    // and the reason shows as a hint.
                    var candidate = TableColumnSeparatorGeometry.Clone(_columnSeparators);
                    candidate.AddRange(TableColumnSeparatorGeometry.FromBoundaries(new[] { point.X }));
                    ApplyCandidate(candidate);
                }

                // Capture keeps moves and the release arriving even outside the box, and disabling
                // Extract stops Enter from accepting mid-gesture.
                if (_isDraggingLine || _isDrawingLine)
                {
                    _extractButton.Enabled = false;
                    _previewBox.Capture = true;
                }
            }

            _previewBox.Invalidate();
            UpdateLineCountText();
        }

        private void PreviewBox_MouseMove(object sender, MouseEventArgs e)
        {
            // Moves are mapped with clamping, so a pointer outside the image still gives an edge
            // point and the gesture continues.
            if ((_isDraggingLine || _isDrawingLine) &&
                TryMapClientPointToNormalized(e.Location, true, out PointF mapped))
            {
                if (_isDrawingLine)
                {
                    // Consecutive duplicate points are skipped, so a still mouse does not pad the
                    // stroke.
                    if (_strokePoints.Count == 0 || _strokePoints[_strokePoints.Count - 1] != mapped)
                        _strokePoints.Add(mapped);
                }
                else
                {
                    TableColumnSeparator original = _gestureSnapshot[_draggingLineIndex];
                    float margin = GetHorizontalMargin();
                    // The offset is limited so every point stays within [margin, 1 − margin].
                    // Example: margin 0.01, a curved line spanning X 0.30–0.50, drag from 0.40 to
                    // 0.99: raw offset 0.59 is cut to 1 − 0.01 − 0.50 = 0.49, so the rightmost
                    // point stops at 0.99.
                    float delta = Math.Max(margin - original.Points.Min(p => p.X),
                        Math.Min(1f - margin - original.Points.Max(p => p.X), mapped.X - _dragStartX));
                    // Every point moves by the same offset with Y unchanged, so a curved separator
                    // keeps its shape.
                    _columnSeparators[_draggingLineIndex] = new TableColumnSeparator
                    {
                        Points = original.Points.Select(p => new PointF(p.X + delta, p.Y)).ToList()
                    };
                }

                _previewBox.Invalidate();
                return;
            }

            // With no gesture, the cursor signals when a press would start a drag.
            int index = FindNearestLineIndex(e.Location, out float distance);
            bool overLine = !_drawLineCheck.Checked && index >= 0 && distance <= LineHitThresholdPx;
            _previewBox.Cursor = overLine ? Cursors.SizeWE : Cursors.Cross;
        }

        private void PreviewBox_MouseUp(object sender, MouseEventArgs e)
        {
            // Only a left-button release finishes a gesture; releasing another button during a
            // drag is ignored.
            if (!(_isDraggingLine || _isDrawingLine) || e.Button != MouseButtons.Left) return;

            // The release position is processed as a final move so the last stretch of the gesture
            // is kept.
            PreviewBox_MouseMove(sender, e);
            // Gesture state is copied before EndGesture clears it.
            bool wasDrawing = _isDrawingLine;
            List<PointF> stroke = new List<PointF>(_strokePoints);
            List<TableColumnSeparator> snapshot = _gestureSnapshot;
            // Height is the stroke's normalized vertical span times the displayed image height.
            // Example: Y from 0.40 to 0.42 on a 250-pixel-tall image gives 5 pixels, below the
            // 6-pixel minimum.
            float heightPx = stroke.Count == 0 ? 0 :
                (stroke.Max(p => p.Y) - stroke.Min(p => p.Y)) * GetDisplayedImageRectangle().Height;
            // EndGesture clears the flags before releasing capture, so the capture-change
            // handler's CancelGesture returns early instead of rolling back the drag.
            EndGesture();

            if (wasDrawing)
            {
                // The 0.001 tolerance lets a stroke of exactly six pixels pass despite float
                // rounding; a short stroke and a null result from NormalizeStroke both give the
                // same hint.
                TableColumnSeparator separator = heightPx + .001f >= MinimumStrokeHeightPx
                    ? TableColumnSeparatorGeometry.NormalizeStroke(stroke) : null;
                if (separator == null) ShowGestureHint("Draw a longer line with some vertical movement.");
                else
                {
                    var candidate = TableColumnSeparatorGeometry.Clone(_columnSeparators);
                    candidate.Add(separator);
                    ApplyCandidate(candidate);
                }
            }
            else if (!ApplyCandidate(_columnSeparators))
            {
                _columnSeparators.Clear();
                _columnSeparators.AddRange(snapshot);
            }

            _previewBox.Invalidate();
            UpdateLineCountText();
        }

        /// <summary>
        /// Returns whether the candidate was accepted; on rejection _columnSeparators is not
        /// touched.
        /// </summary>
        private bool ApplyCandidate(IReadOnlyList<TableColumnSeparator> candidate)
        {
            if (!TableColumnSeparatorGeometry.TryValidateAndOrder(
                candidate, out List<TableColumnSeparator> ordered, out string reason))
            {
                ShowGestureHint(reason);
                return false;
            }

            _columnSeparators.Clear();
            _columnSeparators.AddRange(ordered);
            return true;
        }

        /// <summary>
        /// Shared reset for completed and cancelled gestures; it commits nothing and restores
        /// nothing.
        /// </summary>
        private void EndGesture()
        {
            _isDrawingLine = false;
            _isDraggingLine = false;
            _draggingLineIndex = -1;
            _gestureSnapshot = null;
            _strokePoints.Clear();
            if (_extractButton != null) _extractButton.Enabled = true;
            _previewBox.Capture = false;
            _previewBox.Cursor = Cursors.Cross;
        }

        /// <summary>
        /// Does nothing when no gesture is active; a drag is rolled back to its snapshot, while a
        /// stroke is simply discarded.
        /// </summary>
        private void CancelGesture()
        {
            if (!_isDraggingLine && !_isDrawingLine) return;
            if (_isDraggingLine && _gestureSnapshot != null)
            {
                _columnSeparators.Clear();
                _columnSeparators.AddRange(_gestureSnapshot);
            }
            EndGesture();
            _previewBox.Invalidate();
            UpdateLineCountText();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Escape is consumed only during a gesture; otherwise it goes on to the base handling,
            // where CancelButton closes the dialog.
            if (keyData == Keys.Escape && (_isDraggingLine || _isDrawingLine))
            {
                CancelGesture();
                return true;
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void PreviewBox_Paint(object sender, PaintEventArgs e)
        {
            RectangleF displayBounds = GetDisplayedImageRectangle();
            if (displayBounds.Width <= 0f || displayBounds.Height <= 0f) return;

            // Graphics state is saved and restored so the anti-aliasing setting does not carry
            // into later painting.
            GraphicsState state = e.Graphics.Save();
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;

            using (Pen linePen = new Pen(Color.Red, 2f))
            {
                // Committed separators are drawn in red, and the stroke being drawn in orange once
                // it has at least two points.
                foreach (TableColumnSeparator separator in _columnSeparators)
                    e.Graphics.DrawLines(linePen, separator.Points.Select(MapNormalizedPointToClient).ToArray());
            }

            if (_isDrawingLine && _strokePoints.Count > 1)
            {
                using (Pen strokePen = new Pen(Color.DarkOrange, 2f))
                    e.Graphics.DrawLines(strokePen, _strokePoints.Select(MapNormalizedPointToClient).ToArray());
            }

            e.Graphics.Restore(state);
        }

        /// <summary>
        /// Returns false when nothing is displayed or, without clamping, when the point lies
        /// outside the image. X is kept within [margin, 1 − margin] and Y within [0, 1]. Example:
        /// image shown at left 50 and width 400, client X 250 gives 0.5.
        /// </summary>
        private bool TryMapClientPointToNormalized(Point clientPoint, bool clamp, out PointF normalizedPoint)
        {
            normalizedPoint = PointF.Empty;
            RectangleF displayBounds = GetDisplayedImageRectangle();
            if (displayBounds.Width <= 0f || displayBounds.Height <= 0f) return false;
            if (!clamp && !displayBounds.Contains(clientPoint)) return false;

            float horizontalMargin = GetHorizontalMargin();
            float normalizedX = Math.Max(
                horizontalMargin,
                Math.Min(1f - horizontalMargin, (clientPoint.X - displayBounds.Left) / displayBounds.Width));
            float normalizedY = Math.Max(
                0f,
                Math.Min(1f, (clientPoint.Y - displayBounds.Top) / displayBounds.Height));
            normalizedPoint = new PointF(normalizedX, normalizedY);
            return true;
        }

        /// <summary>
        /// One pixel's width in normalized units, with a floor of two pixels in the divisor.
        /// Example: a 201-pixel-wide bitmap gives 1/200 = 0.005; widths of 1 or 2 give 0.5, capped
        /// to 0.49.
        /// </summary>
        private float GetHorizontalMargin()
        {
            return Math.Min(
                0.49f,
                1f / Math.Max(2, _previewBitmap.Width - 1));
        }

        /// <summary>
        /// Inverse of the normalization, without clamping; the displayed rectangle is recomputed on
        /// every call.
        /// </summary>
        private PointF MapNormalizedPointToClient(PointF point)
        {
            RectangleF displayBounds = GetDisplayedImageRectangle();
            return new PointF(
                displayBounds.Left + (point.X * displayBounds.Width),
                displayBounds.Top + (point.Y * displayBounds.Height));
        }

        /// <summary>
        /// Reproduces the letterboxing of PictureBoxSizeMode.Zoom. Example: an 800×200 image (ratio
        /// 4) in a 400×300 box (ratio 1.33) is wider, so it fills the width at 400×100 with 100
        /// pixels above and below, giving (0, 100, 400, 100).
        /// </summary>
        private RectangleF GetDisplayedImageRectangle()
        {
            if (_previewBitmap == null || _previewBox == null) return RectangleF.Empty;

            float boxWidth = _previewBox.ClientSize.Width;
            float boxHeight = _previewBox.ClientSize.Height;
            if (boxWidth <= 0f || boxHeight <= 0f) return RectangleF.Empty;

            float imageWidth = _previewBitmap.Width;
            float imageHeight = _previewBitmap.Height;
            if (imageWidth <= 0f || imageHeight <= 0f) return RectangleF.Empty;

            float imageRatio = imageWidth / imageHeight;
            float boxRatio = boxWidth / boxHeight;
            if (imageRatio >= boxRatio)
            {
                float scaledHeight = boxWidth / imageRatio;
                float offsetY = (boxHeight - scaledHeight) / 2f;
                return new RectangleF(0f, offsetY, boxWidth, scaledHeight);
            }

            float scaledWidth = boxHeight * imageRatio;
            float offsetX = (boxWidth - scaledWidth) / 2f;
            return new RectangleF(offsetX, 0f, scaledWidth, boxHeight);
        }

        /// <summary>
        /// Three lines: the current tool, how to edit lines, then either a pending gesture hint or
        /// the line and column counts, where columns are lines plus one.
        /// </summary>
        private void UpdateLineCountText()
        {
            string toolHint = _drawLineCheck.Checked
                ? "Drag to draw a curved column line. Uncheck Draw line to add straight lines."
                : "Click to add straight lines. Check Draw line to draw curved column separators.";
            string editHint = _drawLineCheck.Checked
                ? "Uncheck Draw line to move existing lines. Right-click a line to remove it."
                : "Drag an existing line to move it. Right-click a line to remove it.";
            _hintLabel.Text = toolHint + "\n" + editHint + "\n" + (_gestureHint ??
                (_columnSeparators.Count == 0
                    ? "No lines: the selection will be extracted as one column."
                    : $"Column lines: {_columnSeparators.Count} · Columns: {_columnSeparators.Count + 1}"));
        }

        private void ShowGestureHint(string hint)
        {
            _gestureHint = hint;
            _hintTimer.Stop();
            _hintTimer.Start();
            UpdateLineCountText();
        }

        /// <summary>
        /// Does not refresh the label; callers call UpdateLineCountText afterwards.
        /// </summary>
        private void ClearGestureHint()
        {
            _hintTimer.Stop();
            _gestureHint = null;
        }

        /// <summary>
        /// Gives −1 and float.MaxValue for a point outside the image or when no separator has a
        /// segment; otherwise the index of the separator with the smallest segment distance in
        /// client pixels. Ties keep the earlier index.
        /// </summary>
        private int FindNearestLineIndex(Point clientPoint, out float distancePx)
        {
            distancePx = float.MaxValue;
            if (!GetDisplayedImageRectangle().Contains(clientPoint)) return -1;

            int nearestIndex = -1;
            for (int index = 0; index < _columnSeparators.Count; index++)
            {
                List<PointF> points = _columnSeparators[index].Points;
                for (int segment = 1; segment < points.Count; segment++)
                {
                    float distance = DistanceToSegment(
                        clientPoint,
                        MapNormalizedPointToClient(points[segment - 1]),
                        MapNormalizedPointToClient(points[segment]));
                    if (distance < distancePx) { distancePx = distance; nearestIndex = index; }
                }
            }
            return nearestIndex;
        }

        /// <summary>
        /// Projects the point onto the segment and clamps the projection to its ends; a zero-length
        /// segment measures to its start. Example: point (15, 0) against (0, 0)–(10, 0) clamps t to
        /// 1, distance 5.
        /// </summary>
        private static float DistanceToSegment(PointF point, PointF start, PointF end)
        {
            float dx = end.X - start.X, dy = end.Y - start.Y;
            float lengthSquared = (dx * dx) + (dy * dy);
            float t = lengthSquared > 0f
                ? Math.Max(0f, Math.Min(1f, ((point.X - start.X) * dx + (point.Y - start.Y) * dy) / lengthSquared))
                : 0f;
            float px = point.X - (start.X + t * dx), py = point.Y - (start.Y + t * dy);
            return (float)Math.Sqrt((px * px) + (py * py));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Cancelling first releases capture before the timer and the bitmap copy are
                // disposed.
                CancelGesture();
                _hintTimer.Dispose();
                _previewBitmap?.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
