/*
 * Keeps a list of rectangular highlights on the current document's page images and paints them
 * over a Cyotek ImageBox. The Add methods append HighlightEntry records to the list of the
 * document last passed to SetDocument and then request a repaint. The viewer's Paint event calls
 * OnPaint, which maps each highlight on the current page from image to screen coordinates and
 * hands it to the static DrawHighlightOverlay. A separate single transient "flash" outline is
 * driven by a WinForms timer whose ticks advance a dash animation until the set duration runs out.
 * Work that touches the viewer is routed through InvokeOnUiThread so it can be called from other
 * threads.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Cyotek.Windows.Forms;
using Range = Microsoft.Office.Interop.Excel.Range;

namespace ExcelAddIn1
{
    // ============ HIGHLIGHT MANAGER (thread-safe) ============
    public class HighlightManager
    {
        /// <summary>
        /// Restarted by each FlashHighlight call; each Tick adds its Interval to _flashElapsedMs
        /// and repaints, so the dash pattern moves.
        /// </summary>
        private readonly System.Windows.Forms.Timer _flashTimer; // WinForms timer
        /// <summary>
        /// Image-space rectangle of the active flash; null means no flash is drawn.
        /// </summary>
        private System.Nullable<Rectangle> _flashRect;
        private Color _flashColor;
        /// <summary>
        /// Milliseconds since the current flash started; it also sets the dash offset in
        /// DrawFlashOverlay.
        /// </summary>
        private int _flashElapsedMs;
        /// <summary>
        /// When zero or negative, FlashTimer_Tick never ends the flash on its own, and only
        /// ClearFlash removes it.
        /// </summary>
        private int _flashDurationMs;
        private ImageBox _imageViewer;
        private readonly Random _rand = new Random();
        /// <summary>
        /// Target of every Add and Remove call and source of the painted highlights; while it is
        /// null, the Add methods do nothing.
        /// </summary>
        private DocumentEntry _currentDocument;
        /// <summary>
        /// Only highlights whose Page equals this value are painted.
        /// </summary>
        private int _currentPage;
        /// <summary>
        /// Compared by reference during painting to pick the entry that gets resize handles or a
        /// hover-only overlay; setting it does not repaint by itself.
        /// </summary>
        public HighlightEntry HoveredHighlight { get; set; }
        /// <summary>
        /// Off the UI thread the action is queued with BeginInvoke and this returns before it runs;
        /// on the UI thread it runs at once. If the viewer or the action is null, nothing happens.
        /// </summary>
        private void InvokeOnUiThread(Action action)
        {
            if (_imageViewer == null || action == null)
                return;

            if (_imageViewer.InvokeRequired)
            {
                _imageViewer.BeginInvoke(action);
                return;
            }

            action();
        }
        // --------------------------------
        // Constructor
        // --------------------------------
        public HighlightManager(ImageBox imageViewer)
        {
            // A null viewer is rejected here, so later null checks on _imageViewer only matter
            // after outside changes.
            _imageViewer = imageViewer ?? throw new ArgumentNullException(nameof(imageViewer));

            _flashTimer = new System.Windows.Forms.Timer();
            _flashTimer.Tick += FlashTimer_Tick;

            // Hook paint
            _imageViewer.Paint += OnPaint;
        }
        /// <summary>
        /// Only stores the document and page; the screen keeps the old highlights until something
        /// invalidates the viewer.
        /// </summary>
        public void SetDocument(DocumentEntry document, int currentPage)
        {
            _currentDocument = document;
            _currentPage = currentPage;
        }
        // --------------------------------
        // Public API
        // --------------------------------
        /// <summary>
        /// Adds a highlight (permanent) and forces UI update by invalidating the image viewer.
        /// </summary>
        /// <param name="page">Page number this highlight belongs to.</param>
        /// <param name="rect">Rectangle in image coordinates.</param>
        public void AddHighlight(int page, Rectangle rect, System.Nullable<Color> color = default(System.Nullable<Color>), bool isRedaction = false)
        {
            if (_currentDocument == null) return;
            // Random.Next has an exclusive upper bound, so each random channel falls in 50..254,
            // which avoids very dark random colors.
            Color bgColor = color ?? Color.FromArgb(_rand.Next(50, 255), _rand.Next(50, 255), _rand.Next(50, 255));
            // The document is captured now, so if SetDocument switches documents before the queued
            // UI action runs, the entry still goes to the document that was current at call time.
            var document = _currentDocument;
            var entry = new HighlightEntry { Page = page, Rect = rect, Color = bgColor, IsRedaction = isRedaction, ExtractedBy = CysaFenUserIdentity.GetCurrentUserLabel() };
            // The list is changed on the UI thread, in the same queued action as the repaint.
            InvokeOnUiThread(() => { document.Highlights.Add(entry); _imageViewer?.Invalidate(); });
        }

        /// <summary>
        /// Adds a note-only highlight (no linked Excel cell). Drawn with the note text inside the region.
        /// </summary>
        /// <param name="page">Page number this highlight belongs to.</param>
        /// <param name="rect">Rectangle in image coordinates.</param>
        public void AddNoteHighlight(int page, Rectangle rect, string noteText, Color noteTextColor, Color noteBgColor, float noteFontSize)
        {
            if (_currentDocument == null)
                return;

            // Unlike AddHighlight, the entry is added to the list on the calling thread; only the
            // repaint goes through InvokeOnUiThread.
            _currentDocument.Highlights.Add(new HighlightEntry
            {
                Page = page,
                Rect = rect,
                Color = SnipColors.Note,
                Note = noteText?.Trim(),
                ShowNoteOnImage = true,
                NoteTextColor = noteTextColor == default ? Utils.DefaultNoteTextColor : noteTextColor,
                NoteBackgroundColor = noteBgColor == default ? Utils.DefaultNoteBackgroundColor : noteBgColor,
                NoteFontSize = noteFontSize,
                IsNoteHighlight = true,
                ExtractedBy = CysaFenUserIdentity.GetCurrentUserLabel()
            });
            InvokeOnUiThread(() => _imageViewer?.Invalidate());
        }

        public void AddHighlightForCell(Range cell, System.Drawing.Rectangle rect, int page, ExcelService excelService,
            System.Nullable<Color> overrideColor = default(System.Nullable<Color>), string snipEndpoint = null, bool isSumSnip = false)
        {
            if (_currentDocument == null || excelService == null)
                return;
            // Unless a color is given, the highlight takes the color ExcelService picks for this
            // cell.
            Color bgColor = overrideColor ?? excelService.GetColorForCell(cell);

            string workbookPath = null;
            string worksheetName = null;
            string cellAddress = null;
            // Each COM read has its own try, so one failing property leaves only that value null
            // and the others are still recorded.
            try { workbookPath = (cell?.Worksheet?.Parent as Microsoft.Office.Interop.Excel.Workbook)?.FullName; } catch { }
            try { worksheetName = cell?.Worksheet?.Name; } catch { }
            // Address[false, false, xlA1] gives a relative A1 reference such as "B7", not "$B$7",
            // and that string is what later matches go by.
            try { cellAddress = cell?.Address[false, false, Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1]; } catch { }

            // Earlier highlights for the same workbook, sheet and cell are removed first, so a
            // cell keeps only its newest highlight. If any of the three identifiers could not be
            // read, nothing is removed and the new entry is simply added.
            if (!string.IsNullOrWhiteSpace(workbookPath) && !string.IsNullOrWhiteSpace(worksheetName) && !string.IsNullOrWhiteSpace(cellAddress))
            {
                RemoveHighlightsForCell(workbookPath, worksheetName, cellAddress);
            }

            _currentDocument.Highlights.Add(new HighlightEntry
            {
                Page = page,
                Rect = rect,
                Color = bgColor,
                SnipEndpoint = snipEndpoint,
                IsSumSnip = isSumSnip,
                WorkbookPath = workbookPath,
                WorksheetName = worksheetName,
                CellAddress = cellAddress,
                IsRedaction = false,
                ExtractedBy = CysaFenUserIdentity.GetCurrentUserLabel()
            });
            InvokeOnUiThread(() => _imageViewer?.Invalidate());
        }

        /// <summary>
        /// Deletes every entry on the current document that points at the given cell. The
        /// comparison ignores case, treats null and empty as equal, and normalizes both paths.
        /// </summary>
        private void RemoveHighlightsForCell(string workbookPath, string worksheetName, string cellAddress)
        {
            if (_currentDocument?.Highlights == null || _currentDocument.Highlights.Count == 0)
                return;

            string normalizedPath = NormalizeWorkbookPath(workbookPath);
            string normalizedSheet = worksheetName ?? string.Empty;
            string normalizedAddress = cellAddress ?? string.Empty;

            // The loop runs backwards so that RemoveAt does not shift entries that have not been
            // checked yet.
            for (int i = _currentDocument.Highlights.Count - 1; i >= 0; i--)
            {
                HighlightEntry existing = _currentDocument.Highlights[i];
                if (existing == null)
                    continue;

                bool samePath = StringsEqual(NormalizeWorkbookPath(existing.WorkbookPath), normalizedPath);
                bool sameSheet = StringsEqual(existing.WorksheetName, normalizedSheet);
                bool sameCell = StringsEqual(existing.CellAddress, normalizedAddress);
                if (samePath && sameSheet && sameCell)
                {
                    _currentDocument.Highlights.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Path.GetFullPath turns relative or oddly written paths into one absolute form so that
        /// equal files compare equal. If it throws on a path it cannot handle, the trimmed original
        /// is used instead.
        /// </summary>
        private static string NormalizeWorkbookPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return string.Empty;

            try
            {
                return Path.GetFullPath(path);
            }
            catch
            {
                return path.Trim();
            }
        }

        /// <summary>
        /// Case-insensitive ordinal match where null equals "", so an entry with no sheet name
        /// matches an empty sheet argument.
        /// </summary>
        private static bool StringsEqual(string a, string b)
        {
            return string.Equals(a ?? string.Empty, b ?? string.Empty, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Transient highlight.
        /// </summary>
        public void FlashHighlight(Rectangle rect, Color color, int durationMs = 900, int intervalMs = 120)
        {
            // With no image loaded there is nothing to map the rectangle onto, so the request is
            // dropped.
            if (_imageViewer == null || _imageViewer.Image == null) return;
            InvokeOnUiThread(() =>
            {
                // Only one flash exists at a time; a new call replaces the previous rectangle and
                // color and restarts the count from zero.
                _flashRect = rect;
                _flashColor = color;
                _flashElapsedMs = 0;
                _flashDurationMs = durationMs;
                // Interval must be at least 1, or the WinForms Timer setter throws. With the
                // defaults, 900 ms and 120 ms, the flash ends on the 8th tick, because 7 × 120 =
                // 840 < 900 and 8 × 120 = 960 ≥ 900.
                _flashTimer.Interval = intervalMs;
                // Calling Stop before Start restarts the interval, so the first tick of the new
                // flash comes a full interval later.
                _flashTimer.Stop();
                _flashTimer.Start();
                _imageViewer.Invalidate();
            });
        }
        // --------------------------------
        // Paint handlers
        // --------------------------------
        private void OnPaint(object sender, PaintEventArgs e)
        {
            // GetOffsetRectangle needs a loaded image, so painting is skipped until one is
            // present.
            if (_imageViewer?.Image == null) return;
            // The flash is drawn after the permanent highlights so that it appears on top of them.
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // Draw permanent highlights for current page (only those visible on screen)
            DrawPermanentHighlights(e.Graphics, _currentPage);
            // Draw flash overlay (if any)
            DrawFlashOverlay(e.Graphics);
        }
        /// <summary>
        /// Maps each image-space highlight on the page to client coordinates and skips those that
        /// fall fully outside the control.
        /// </summary>
        private void DrawPermanentHighlights(Graphics g, int currentPage)
        {
            if (_currentDocument == null || _imageViewer == null) return;

            // Visible bounds in Client Coordinates (0 to Control Width/Height)
            Rectangle visibleBounds = new Rectangle(Point.Empty, _imageViewer.ClientSize);

            foreach (var hi in _currentDocument.Highlights)
            {
                // Entries for other pages are kept in the same list and only filtered out here.
                if (hi.Page != currentPage) continue;

                // Use the library's helper method to map image coordinates to client coordinates
                Rectangle displayRect = _imageViewer.GetOffsetRectangle(hi.Rect);

                // Only draw if visible on screen
                if (!displayRect.IntersectsWith(visibleBounds)) continue;

                // Draw the highlight logic (using the new displayRect)
                DrawHighlightOverlay(g, displayRect, hi, _imageViewer.ClientSize, hi == HoveredHighlight);
            }
        }
        /// <summary>
        /// Public and static so that other views can paint a highlight in the same style. The
        /// branches are checked in order: redactions are drawn as opaque black, note highlights as
        /// inline note cards, and table-cell reference overlays only while hovered. Everything else
        /// gets a translucent fill, a border, an optional note label and, if editable, resize
        /// handles. Empty or inverted rectangles draw nothing.
        /// </summary>
        public static void DrawHighlightOverlay(
            Graphics g,
            Rectangle displayRect,
            HighlightEntry highlight,
            Size canvasSize,
            bool isHovered = false)
        {
            if (g == null || highlight == null || displayRect.Width <= 0 || displayRect.Height <= 0)
                return;

            // A redaction is fully opaque so the content underneath is hidden, and it never shows
            // a note.
            if (highlight.IsRedaction)
            {
                using (var redactionBrush = new SolidBrush(Color.FromArgb(255, 0, 0, 0)))
                {
                    g.FillRectangle(redactionBrush, displayRect);
                }

                if (isHovered && !highlight.IsSearchHighlight)
                {
                    DrawResizeHandles(g, displayRect, Color.DimGray);
                }

                return;
            }

            if (highlight.IsNoteHighlight)
            {
                DrawInlineNoteHighlight(g, displayRect, highlight, canvasSize);
                if (isHovered && !highlight.IsSearchHighlight && !highlight.IsRedaction)
                {
                    // The handles use the note's background color, or the highlight color if that
                    // background is Color.Empty.
                    Color noteHandleColor = highlight.NoteBackgroundColor != Color.Empty
                        ? highlight.NoteBackgroundColor
                        : highlight.Color;
                    DrawResizeHandles(g, displayRect, noteHandleColor);
                }
                return;
            }

            Color highlightColor = highlight.Color;
            // Table-cell reference overlays are invisible unless hovered. When hovered they get a
            // light fill with alpha 42 and a nearly opaque 2 px outline.
            if (highlight.IsTableCellReferenceOverlay)
            {
                if (!isHovered)
                    return;

                using (var tableLinkFillBrush = new SolidBrush(Color.FromArgb(42, highlightColor.R, highlightColor.G, highlightColor.B)))
                {
                    g.FillRectangle(tableLinkFillBrush, displayRect);
                }

                using (var tableLinkPen = new Pen(Color.FromArgb(240, highlightColor.R, highlightColor.G, highlightColor.B), 2f))
                {
                    tableLinkPen.DashStyle = DashStyle.Solid;
                    // Width-1 and Height-1 keep the outline's right and bottom edges inside
                    // displayRect.
                    g.DrawRectangle(tableLinkPen, displayRect.X, displayRect.Y, displayRect.Width - 1, displayRect.Height - 1);
                }
                return;
            }

            // An alpha of 35 out of 255 tints the content while leaving it readable.
            using (var fillBrush = new SolidBrush(Color.FromArgb(35, highlightColor.R, highlightColor.G, highlightColor.B)))
            {
                g.FillRectangle(fillBrush, displayRect);
            }

            using (var border = new Pen(highlightColor, 2f))
            {
                // Entries made by a table detection endpoint get only left and right edges,
                // leaving top and bottom open.
                if (IsTableEntryHighlight(highlight))
                {
                    g.DrawLine(border, displayRect.Left, displayRect.Top, displayRect.Left, displayRect.Bottom);
                    g.DrawLine(border, displayRect.Right, displayRect.Top, displayRect.Right, displayRect.Bottom);
                }
                else
                {
                    g.DrawRectangle(border, displayRect);
                }
            }

            bool hasNote = !string.IsNullOrWhiteSpace(highlight.Note);
            // A note is drawn if it is set to always show or if the highlight is hovered.
            bool showNote = highlight.ShowNoteOnImage || isHovered;
            if (hasNote && showNote)
            {
                DrawNoteBadge(g, displayRect);
                DrawAnchoredNoteLabel(g, displayRect, highlight, canvasSize);
            }

            // Only highlights linked to a cell, or made by the multidoc extract endpoint, show
            // resize handles; search results and redactions never do.
            if (isHovered
                && !highlight.IsTableCellReferenceOverlay
                && (highlight.HasLinkedCell || IsMultiDocExtractOverlayHighlight(highlight))
                && !highlight.IsSearchHighlight
                && !highlight.IsRedaction)
            {
                DrawResizeHandles(g, displayRect, highlightColor);
            }
        }

        /// <summary>
        /// The match is a case-insensitive substring test on SnipEndpoint; a null endpoint does not
        /// match.
        /// </summary>
        private static bool IsMultiDocExtractOverlayHighlight(HighlightEntry highlight)
        {
            string endpoint = highlight?.SnipEndpoint ?? string.Empty;
            return endpoint.IndexOf("multidoc_extract", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Returns the screen rectangle where a note is currently painted. For inline notes this is
        /// the highlight itself; otherwise it is the anchored label, and only when that label is
        /// visible under the same rule DrawHighlightOverlay uses. It returns false if there is no
        /// note text.
        /// </summary>
        public static bool TryGetVisibleNoteBounds(Rectangle displayRect,
            HighlightEntry highlight,
            Size canvasSize,
            bool isHovered,
            out Rectangle noteBounds)
        {
            noteBounds = Rectangle.Empty;
            if (highlight == null || string.IsNullOrWhiteSpace(highlight.Note))
                return false;

            if (highlight.IsNoteHighlight)
            {
                noteBounds = displayRect;
                return noteBounds.Width > 0 && noteBounds.Height > 0;
            }

            bool showNote = highlight.ShowNoteOnImage || isHovered;
            if (!showNote)
                return false;

            noteBounds = GetAnchoredNoteBounds(displayRect, highlight, canvasSize);
            return noteBounds.Width > 0 && noteBounds.Height > 0;
        }

        /// <summary>
        /// Computes the bounds of the note label anchored beside the highlight.
        /// </summary>
        public static Rectangle GetAnchoredNoteBounds(Rectangle displayRect, HighlightEntry highlight, Size canvasSize)
        {
            if (highlight == null || string.IsNullOrWhiteSpace(highlight.Note))
                return Rectangle.Empty;

            // The label's wrap width is half the canvas, clamped to 140..320. A 1000 px canvas
            // gives 320, and a 200 px canvas gives 100, which is raised to 140.
            int maxNoteWidth = Math.Min(320, Math.Max(140, canvasSize.Width / 2));
            float fontSize = highlight.NoteFontSize > 0 ? highlight.NoteFontSize : Utils.DefaultNoteFontSize;
            using (var noteFont = new Font(SystemFonts.DefaultFont.FontFamily, fontSize, FontStyle.Regular))
            {
                Size noteTextSize = MeasureNoteText(highlight.Note, noteFont, maxNoteWidth);
                // The label starts 6 px right of the highlight and 2 px below its top. The extra
                // 12 px in each size gives 6 px padding on every side, matching the inset in
                // DrawAnchoredNoteLabel.
                Rectangle noteBounds = new Rectangle(
                    displayRect.Right + 6,
                    displayRect.Top + 2,
                    noteTextSize.Width + 12,
                    noteTextSize.Height + 12);

                const int edgePadding = 4;
                int maxRight = Math.Max(edgePadding, canvasSize.Width - edgePadding);
                // If the label would pass the canvas's right edge less 4 px, it moves to the left
                // of the highlight, at x 2 or more. For example, on an 800 px canvas with the
                // highlight's right edge at 700 and a 150 px label, the right edge would be 856,
                // which is past 796. So X becomes Left - 156.
                if (noteBounds.Right > maxRight)
                {
                    noteBounds.X = Math.Max(2, displayRect.Left - noteBounds.Width - 6);
                }
                // Only the top is clamped; a label can still run past the bottom of the canvas.
                if (noteBounds.Top < 2)
                {
                    noteBounds.Y = 2;
                }

                return noteBounds;
            }
        }

        /// <summary>
        /// Draws eight 8×8 squares centered on the four corners and four edge midpoints, going
        /// clockwise from the top-left, each filled with the given color and outlined in white.
        /// </summary>
        private static void DrawResizeHandles(Graphics g, Rectangle displayRect, Color color)
        {
            const int handleSize = 8;
            const int halfHandle = 4;

            Rectangle[] handleRects = new[]
            {
                new Rectangle(displayRect.Left - halfHandle, displayRect.Top - halfHandle, handleSize, handleSize),
                new Rectangle(displayRect.Left + displayRect.Width / 2 - halfHandle, displayRect.Top - halfHandle, handleSize, handleSize),
                new Rectangle(displayRect.Right - halfHandle, displayRect.Top - halfHandle, handleSize, handleSize),
                new Rectangle(displayRect.Right - halfHandle, displayRect.Top + displayRect.Height / 2 - halfHandle, handleSize, handleSize),
                new Rectangle(displayRect.Right - halfHandle, displayRect.Bottom - halfHandle, handleSize, handleSize),
                new Rectangle(displayRect.Left + displayRect.Width / 2 - halfHandle, displayRect.Bottom - halfHandle, handleSize, handleSize),
                new Rectangle(displayRect.Left - halfHandle, displayRect.Bottom - halfHandle, handleSize, handleSize),
                new Rectangle(displayRect.Left - halfHandle, displayRect.Top + displayRect.Height / 2 - halfHandle, handleSize, handleSize)
            };

            // Alpha 245 keeps the handles almost opaque, whatever the alpha of the color passed
            // in.
            using (var handleBrush = new SolidBrush(Color.FromArgb(245, color)))
            using (var handleOutline = new Pen(Color.White, 1f))
            {
                foreach (Rectangle handle in handleRects)
                {
                    g.FillRectangle(handleBrush, handle);
                    g.DrawRectangle(handleOutline, handle);
                }
            }
        }

        private static bool IsTableEntryHighlight(HighlightEntry highlight)
        {
            // Only cell-linked entries qualify, and table-cell reference overlays are excluded
            // before the endpoint is checked.
            if (highlight == null || !highlight.HasLinkedCell || highlight.IsTableCellReferenceOverlay)
                return false;

            string endpoint = highlight.SnipEndpoint ?? string.Empty;
            return endpoint.IndexOf("detect_table", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static void DrawNoteBadge(Graphics g, Rectangle displayRect)
        {
            // The 14 px circle sits inside the highlight, 2 px in from its top-right corner.
            Rectangle badge = new Rectangle(displayRect.Right - 14 - 2, displayRect.Top + 2, 14, 14);
            using (var badgeFill = new SolidBrush(Color.FromArgb(220, 33, 150, 243)))
            using (var badgeOutline = new Pen(Color.White, 2f))
            using (var textBrush = new SolidBrush(Color.White))
            using (var stringFormat = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            using (var badgeFont = new Font(SystemFonts.DefaultFont.FontFamily, 8f, FontStyle.Bold))
            {
                g.FillEllipse(badgeFill, badge);
                g.DrawEllipse(badgeOutline, badge);
                g.DrawString("N", badgeFont, textBrush, badge, stringFormat);
            }
        }

        private static void DrawAnchoredNoteLabel(Graphics g, Rectangle displayRect, HighlightEntry highlight, Size canvasSize)
        {
            if (highlight == null || string.IsNullOrWhiteSpace(highlight.Note))
                return;

            float fontSize = highlight.NoteFontSize > 0 ? highlight.NoteFontSize : Utils.DefaultNoteFontSize;
            using (var noteFont = new Font(SystemFonts.DefaultFont.FontFamily, fontSize, FontStyle.Regular))
            {
                // Same placement rules as GetAnchoredNoteBounds, so the painted label matches what
                // TryGetVisibleNoteBounds reports.
                Rectangle noteBounds = GetAnchoredNoteBounds(displayRect, highlight, canvasSize);
                if (noteBounds.Width <= 0 || noteBounds.Height <= 0)
                    return;

                Color backgroundColor = GetNoteBackgroundColor(highlight);
                Color noteTextColor = GetNoteTextColor(highlight);

                using (var backgroundBrush = new SolidBrush(backgroundColor))
                using (var borderPen = new Pen(Color.FromArgb(160, 0, 0, 0), 1f))
                {
                    g.FillRectangle(backgroundBrush, noteBounds);
                    g.DrawRectangle(borderPen, noteBounds);
                }

                // The 6 px inset on each side undoes the 12 px padding added when the bounds were
                // measured.
                Rectangle textBounds = new Rectangle(
                    noteBounds.X + 6,
                    noteBounds.Y + 6,
                    noteBounds.Width - 12,
                    noteBounds.Height - 12);
                TextRenderer.DrawText(
                    g,
                    highlight.Note,
                    noteFont,
                    textBounds,
                    noteTextColor,
                    TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
            }
        }

        private static Size MeasureNoteText(string noteText, Font font, int maxWidth)
        {
            // Width is capped at maxWidth and height is unbounded, so word wrapping decides the
            // height.
            return TextRenderer.MeasureText(
                noteText,
                font,
                new Size(maxWidth, int.MaxValue),
                TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
        }

        /// <summary>
        /// Returns the image-space height an inline note card needs so its text fits at unit zoom.
        /// It measures on a 96-DPI bitmap so the result does not depend on the screen DPI. The 24
        /// px taken off the width and the 20 px added to the height match the 12 px side padding
        /// and 10 px top and bottom padding that DrawInlineNoteHighlight uses at scale 1. For
        /// example, a 15 px line and 45 px of wrapped text give Max(35, 65) = 65.
        /// </summary>
        public static int MeasureInlineNoteHeight(string noteText, float fontSize, int noteWidth)
        {
            // Math.Max keeps the wrap width at 1 or more for very narrow notes.
            int safeWidth = Math.Max(1, noteWidth - 24);
            using (var noteFont = new Font(SystemFonts.DefaultFont.FontFamily, fontSize > 0 ? fontSize : Utils.DefaultNoteFontSize, FontStyle.Regular))
            using (var bitmap = new Bitmap(1, 1))
            {
                bitmap.SetResolution(96f, 96f);
                using (Graphics graphics = Graphics.FromImage(bitmap))
                {
                    int lineHeight = (int)Math.Ceiling(noteFont.GetHeight(graphics));
                    // Empty text still reserves one line, so a blank note gets a card of usable
                    // height.
                    int textHeight = string.IsNullOrEmpty(noteText)
                        ? lineHeight
                        : TextRenderer.MeasureText(
                            graphics,
                            noteText,
                            noteFont,
                            new Size(safeWidth, int.MaxValue),
                            TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height;

                    return Math.Max(20 + lineHeight, textHeight + 20);
                }
            }
        }

        /// <summary>
        /// The card is drawn clipped to the canvas and scaled by the current zoom. Paint order
        /// matters: an offset shadow first, then the rounded fill, a left accent strip, the border,
        /// and finally the text.
        /// </summary>
        private static void DrawInlineNoteHighlight(Graphics g, Rectangle displayRect, HighlightEntry highlight, Size canvasSize)
        {
            Color backgroundColor = GetNoteBackgroundColor(highlight);
            Color accentColor = GetNoteChromeColor(highlight, backgroundColor);
            Color noteTextColor = GetNoteTextColor(highlight);

            Rectangle visibleBounds = Rectangle.Intersect(displayRect, new Rectangle(Point.Empty, canvasSize));
            if (visibleBounds.Width <= 0 || visibleBounds.Height <= 0)
                return;

            // scaleX is the zoom factor from image to screen, floored at 0.05. An image width of
            // 200 shown as 100 gives 0.5, so the shadow is 1, the accent 3, the corner radius 4,
            // the border 1 and the text padding 6×5.
            float scaleX = highlight.Rect.Width > 0 ? Math.Max(0.05f, (float)displayRect.Width / highlight.Rect.Width) : 1f;
            int shadowOffset = Math.Max(1, (int)Math.Round(2f * scaleX));
            int accentWidth = Math.Max(1, (int)Math.Round(6f * scaleX));
            int cornerRadius = Math.Max(1, (int)Math.Round(8f * scaleX));
            float borderWidth = Math.Max(1f, 2f * scaleX);

            using (var shadowBrush = new SolidBrush(Color.FromArgb(26, 0, 0, 0)))
            {
                // The shadow is a plain rectangle moved down and right; the card drawn next hides
                // all of it except the offset strip.
                var shadowRect = visibleBounds;
                shadowRect.Offset(shadowOffset, shadowOffset);
                g.FillRectangle(shadowBrush, shadowRect);
            }

            using (var containerBrush = new SolidBrush(backgroundColor))
            using (var accentBrush = new SolidBrush(accentColor))
            using (var borderPen = new Pen(accentColor, borderWidth))
            using (var cornerPath = CreateRoundedRectanglePath(visibleBounds, cornerRadius))
            {
                g.FillPath(containerBrush, cornerPath);

                var accentRect = new Rectangle(visibleBounds.Left, visibleBounds.Top,
                    Math.Min(accentWidth, visibleBounds.Width), visibleBounds.Height);
                g.FillRectangle(accentBrush, accentRect);

                g.DrawPath(borderPen, cornerPath);
            }

            if (string.IsNullOrWhiteSpace(highlight.Note))
                return;

            int textPadding = Math.Max(1, (int)Math.Round(12f * scaleX));
            int textVerticalPadding = Math.Max(1, (int)Math.Round(10f * scaleX));
            Rectangle textBounds = Rectangle.Inflate(visibleBounds, -textPadding, -textVerticalPadding);
            // A card too small for its padding shows only its frame, with no text.
            if (textBounds.Width <= 0 || textBounds.Height <= 0)
                return;

            // The font is scaled by zoom and by 96/DpiY. At 120 DPI the factor is 0.8, so text
            // keeps the size it was measured at in MeasureInlineNoteHeight.
            float scaleY = g.DpiY > 0 ? 96f / g.DpiY : 1f;
            float fontSize = Math.Max(1f, (highlight.NoteFontSize > 0 ? highlight.NoteFontSize : Utils.DefaultNoteFontSize)
                * scaleX
                * scaleY);
            using (var noteFont = new Font(SystemFonts.DefaultFont.FontFamily, fontSize, FontStyle.Regular))
            {
                TextRenderer.DrawText(
                    g,
                    highlight.Note,
                    noteFont,
                    textBounds,
                    noteTextColor,
                    TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
            }
        }

        /// <summary>
        /// Builds a closed path with four quarter-circle corners, clockwise from top-left. The
        /// radius is capped at half the shorter side, and is at least 1. For example, a 10×4
        /// rectangle with radius 8 gets radius 2 and corner diameter 4.
        /// </summary>
        private static GraphicsPath CreateRoundedRectanglePath(Rectangle rect, int radius)
        {
            var path = new GraphicsPath();
            int safeRadius = Math.Max(1, Math.Min(radius, Math.Min(rect.Width / 2, rect.Height / 2)));
            int diameter = Math.Max(2, safeRadius * 2);
            var arcRect = new Rectangle(rect.Location, new Size(diameter, diameter));

            path.AddArc(arcRect, 180, 90);

            arcRect.X = rect.Right - diameter;
            path.AddArc(arcRect, 270, 90);

            arcRect.Y = rect.Bottom - diameter;
            path.AddArc(arcRect, 0, 90);

            arcRect.X = rect.Left;
            path.AddArc(arcRect, 90, 90);

            path.CloseFigure();
            return path;
        }

        /// <summary>
        /// An unset (default) color falls back to the shared default note background.
        /// </summary>
        private static Color GetNoteBackgroundColor(HighlightEntry highlight)
        {
            if (highlight.NoteBackgroundColor != default)
                return highlight.NoteBackgroundColor;

            return Utils.DefaultNoteBackgroundColor;
        }

        private static Color GetNoteChromeColor(HighlightEntry highlight, Color backgroundColor)
        {
            // The accent uses the note background, then the highlight color, then SnipColors.Note,
            // taking the first that is not Color.Empty.
            Color accentBase = backgroundColor != Color.Empty
                ? backgroundColor
                : (highlight != null && highlight.Color != Color.Empty ? highlight.Color : SnipColors.Note);
            // Alpha is raised to at least 220, so a half-transparent background with alpha 128
            // still gives a solid-looking accent; an alpha of 255 stays as it is.
            int accentAlpha = accentBase.A <= 0 ? 220 : Math.Max((int)accentBase.A, 220);
            return Color.FromArgb(accentAlpha, accentBase.R, accentBase.G, accentBase.B);
        }

        private static Color GetNoteTextColor(HighlightEntry highlight)
        {
            if (highlight.NoteTextColor != default)
                return highlight.NoteTextColor;

            return Utils.DefaultNoteTextColor;
        }
        /// <summary>
        /// The flash is mapped from image to client coordinates on every paint, so it follows zoom
        /// and scrolling while it runs.
        /// </summary>
        private void DrawFlashOverlay(Graphics g)
        {
            if (!_flashRect.HasValue || _imageViewer?.Image == null) return;

            // Calculate flash overlay using the library's reliable offset method
            Rectangle displayRect = _imageViewer.GetOffsetRectangle(_flashRect.Value);

            if (displayRect.Width <= 1 || displayRect.Height <= 1) return;

            // Two-tone outline so flashing highlights remain visible over dark regions.
            using (var outerPen = new Pen(Color.FromArgb(210, 255, 255, 255), 2f))
            using (var innerPen = new Pen(Color.FromArgb(255, _flashColor.R, _flashColor.G, _flashColor.B), 1.6f))
            {
                // Inset alignment keeps both strokes inside the rectangle. This way the white
                // outer line and the colored dashed inner line overlap instead of spreading
                // outward.
                outerPen.Alignment = PenAlignment.Inset;
                innerPen.Alignment = PenAlignment.Inset;
                innerPen.DashStyle = DashStyle.Dash;
                innerPen.DashPattern = new float[] { 4f, 3f };
                // The dash offset follows elapsed time. At the default 120 ms interval it moves by
                // 6 each tick, so the dashes appear to travel around the outline.
                innerPen.DashOffset = -(_flashElapsedMs / 20f);
                g.DrawRectangle(outerPen, displayRect);
                g.DrawRectangle(innerPen, displayRect);
            }
        }
        // --------------------------------
        // Flash cleanup
        // --------------------------------
        public void ClearFlash()
        {
            // Routed through the UI thread, like FlashHighlight, so the timer and the flash state
            // are only changed there.
            InvokeOnUiThread(() =>
            {
                _flashRect = null;
                _flashElapsedMs = 0;
                _flashTimer?.Stop();
                _imageViewer?.Invalidate();
            });
        }

        /// <summary>
        /// Each tick adds the timer's current Interval to the elapsed time. Once the duration is
        /// reached or passed, it stops the timer, clears the flash and repaints once more to erase
        /// it.
        /// </summary>
        private void FlashTimer_Tick(object sender, EventArgs e)
        {
            _flashElapsedMs += _flashTimer.Interval;
            if (_flashDurationMs > 0 && _flashElapsedMs >= _flashDurationMs)
            {
                _flashTimer.Stop();
                _flashRect = null;
                _flashElapsedMs = 0;
                _imageViewer?.Invalidate();
                return;
            }

            // still flashing - invalidate to advance the dash animation
            _imageViewer?.Invalidate();
        }
        // --------------------------------
        // Dispose
        // --------------------------------
        public void Dispose()
        {
            // Unhooking Paint stops this instance from drawing on the viewer and releases the
            // viewer's reference to it.
            if (_imageViewer != null)
            {
                _imageViewer.Paint -= OnPaint;
            }
            _flashTimer?.Dispose();
        }
    }
}
