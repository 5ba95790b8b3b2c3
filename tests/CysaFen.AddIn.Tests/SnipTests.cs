/*
 * Drives the add-in's snip tools with simulated mouse input on the viewer's page strip, then
 * checks what lands in cells, highlights, cell links, exports and reopened workbooks. Open imports
 * documents headlessly into a new workbook. SnipInto selects the target cell, turns on a ribbon
 * tool through Snip, drags over a rectangle given in page units through Drag, and waits for the
 * cell to fill. Drag and Click map page coordinates to client points with ToClient, which scales
 * by the strip's page size in logical pixels. They then invoke the strip's protected mouse
 * handlers through Mouse. Most rectangles come from Line, which covers one line of the shared
 * seven-line Page.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ExcelAddIn1;
using Microsoft.Office.Tools.Ribbon;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace CysaFen.AddIn.Tests
{
    /// <summary>
    /// These tests share the host's DialogHandler, ribbon toggles and messages, so the collection
    /// runs them one at a time.
    /// </summary>
    [Collection("AddIn")]
    public class SnipTests
    {
        private readonly AddInFixture _host;
        public SnipTests(AddInFixture host) { _host = host; }

        /// <summary>
        /// For Line(i), index 0 is "Invoice 4711" and 1 is "Total 120.50". Indexes 2 to 4 are the
        /// single numbers, and 5 and 6 are the Apple and Pear table rows.
        /// </summary>
        private static readonly string[] Page = { "Invoice 4711", "Total 120.50", "10", "20", "30.5", "Apple    2    1.50", "Pear    3    0.75" };

        // A line of the test PDF: its words from x=72pt, baseline 72+24*i pt from the top.
        private static RectangleF Line(int i, float right = 260) => RectangleF.FromLTRB(66, 58 + 24 * i, right, 78 + 24 * i);

        /// <summary>
        /// Value2 of an empty cell is null, which SnipInto uses to tell when a result has arrived.
        /// </summary>
        private object Cell(Excel.Workbook book, string a) => _host.Ui(() => (object)((Excel.Worksheet)book.ActiveSheet).Range[a].Value2);

        private void Select(Excel.Workbook book, string a) => _host.Ui(() => ((Excel.Worksheet)book.ActiveSheet).Range[a].Select());

        /// <summary>
        /// The toggle is unchecked before the click, so every snip starts from the same toggle
        /// state whatever an earlier snip left.
        /// </summary>
        private void Snip(ImageViewerControl viewer, RibbonToggleButton toggle, RectangleF rect, float pageWidth = 612, int page = 1)
        {
            _host.Ui(() => toggle.Checked = false);
            _host.RaiseClick(toggle);
            Drag(viewer, rect, pageWidth, page);
        }

        /// <summary>
        /// Each document gets a random file name in a new folder, so tests do not share files.
        /// </summary>
        private static string NewDoc(string extension) => Path.Combine(TestDocuments.NewFolder(), Path.GetRandomFileName() + extension);

        private string NewPdf() => TestDocuments.Pdf(NewDoc(".pdf"), Page);

        private Excel.Range Range(Excel.Workbook book, string a) => ((Excel.Worksheet)book.ActiveSheet).Range[a];

        /// <summary>
        /// Returns null while nothing is loaded. Highlights linked to the copied sheet "Sheet1 (2)"
        /// are skipped so that only the original cell matches.
        /// </summary>
        private HighlightEntry Highlight(ImageViewerControl viewer, string cell) =>
            _host.Ui(() => viewer.DocumentManager.Count == 0 ? null : viewer.DocumentManager.GetDocument(0).Highlights.FirstOrDefault(h => h.CellAddress == cell && h.WorksheetName != "Sheet1 (2)"));

        /// <summary>Cuts with the toggle into the cell and waits until the cell is written.</summary>
        private void SnipInto(Excel.Workbook book, ImageViewerControl viewer, string cell, RibbonToggleButton toggle, RectangleF rect, float pageWidth = 612, int page = 1)
        {
            // The selection is the cell the snip writes into, so it must be set before the drag.
            Select(book, cell);
            Snip(viewer, toggle, rect, pageWidth, page);
            // A timeout reports the cell and the collected messages.
            Assert.True(_host.WaitFor(() => Cell(book, cell) != null, 30000), "no result in " + cell + ": " + string.Join("|", _host.Messages));
        }

        [Fact]
        public void Text_snip_on_a_pdf_word_writes_text_colour_and_link_and_moves_down()
        {
            var (book, viewer) = Open(NewPdf());
            // The right edge of 160pt limits the cut to "Invoice 4711" on the first line.
            SnipInto(book, viewer, "B2", _host.Ribbon.snipText, Line(0, 160));
            _host.Ui(() =>
            {
                Assert.Equal("Invoice 4711", Range(book, "B2").Value2);
                // Interior.Color comes back as a double OLE colour. The expected value is the text
                // snip colour softened by 0.78 and converted to OLE.
                Assert.Equal((double)ColorTranslator.ToOle(Utils.SoftenForCellFill(SnipColors.Text, 0.78f)), Convert.ToDouble(Range(book, "B2").Interior.Color));
                HighlightEntry h = Highlight(viewer, "B2");
                Assert.Equal("Sheet1", h.WorksheetName);
                // Each highlight has a workbook name that points at its cell's absolute address.
                Assert.Equal("='Sheet1'!$B$2", book.Names.Item(h.AnchorName).RefersTo);
                // After the snip, the active cell moves one row down.
                Assert.Equal("B3", _host.App.ActiveCell.get_Address(false, false));
            });
        }

        [Fact]
        public void Text_snip_on_a_png_reads_the_words_through_the_ocr_worker()
        {
            var (book, viewer) = Open(TestDocuments.Png(NewDoc(".png"), "Invoice 4711", "Total 120.50"));
            // Coordinates are PNG pixels, and 1200 is passed as the page width so ToClient scales
            // by the image width.
            SnipInto(book, viewer, "B2", _host.Ribbon.snipText, RectangleF.FromLTRB(40, 40, 400, 110), 1200);
            Assert.Equal("Invoice 4711", Cell(book, "B2"));
            Assert.NotNull(Highlight(viewer, "B2"));
        }

        [Fact]
        public void Snip_over_an_empty_area_writes_the_no_text_marker()
        {
            var (book, viewer) = Open(TestDocuments.Png(NewDoc(".png"), "Invoice 4711"));
            // The cut covers the right part of the image, where no text was drawn.
            SnipInto(book, viewer, "B2", _host.Ribbon.snipText, RectangleF.FromLTRB(800, 30, 1150, 110), 1200);
            Assert.Equal("[No text detected]", Cell(book, "B2"));
        }

        [Fact]
        public void Sum_snip_writes_the_sum_formula_of_the_numbers_cut()
        {
            var (book, viewer) = Open(NewPdf());
            // 106 to 174pt spans Line(2) to Line(4), the single numbers 10, 20 and 30.5.
            SnipInto(book, viewer, "C2", _host.Ribbon.sumSnip, RectangleF.FromLTRB(66, 106, 120, 174));
            _host.Ui(() =>
            {
                Assert.Equal("= 10 + 20 + 30.5", Range(book, "C2").Formula);
                Assert.Equal(60.5, Range(book, "C2").Value2);
            });
            // A date cut with the amounts is not added in.
            Assert.True(Utils.TryBuildSumFormula("Paid 12/03/2024: 100 and 50", out string formula));
            Assert.Equal("= 100 + 50", formula);
            Assert.Equal(150, Utils.SumNumbersFromText("12-03-2024 100 50"));
            // A decimal amount that OCR split around its comma is one number.
            Assert.Equal(5.15, Utils.SumNumbersFromText("5 , 15"));
        }

        [Fact]
        public void Tick_and_error_snips_write_their_markers()
        {
            var (book, viewer) = Open(NewPdf());
            SnipInto(book, viewer, "H2", _host.Ribbon.tickSnip, Line(1));
            SnipInto(book, viewer, "I2", _host.Ribbon.errorSnip, Line(1));
            // A tick snip writes the check mark character and an error snip writes "X". Each gets
            // its own SnipEndpoint.
            Assert.Equal("\u2713", Cell(book, "H2"));
            Assert.Equal("X", Cell(book, "I2"));
            Assert.Equal("snip_tick", Highlight(viewer, "H2").SnipEndpoint);
            Assert.Equal("snip_error", Highlight(viewer, "I2").SnipEndpoint);
        }

        [Fact]
        public void Table_snip_fills_rows_and_the_drawn_column_lines_split_the_columns()
        {
            var (book, viewer) = Open(NewPdf());
            // Lines at 112pt and 136pt of the 66..260pt cut: between "Apple"/"2" and "2"/"1.50".
            float[] drawn = null;
            // Overwrite prompts are answered Yes. The adjust form receives the current drawn lines
            // as vertical separators from y = 0 to 1 in its private list.
            _host.DialogHandler = form =>
            {
                if (form.Text == "Overwrite Cells?") return DialogResult.Yes;
                if (!(form is TableSnipAdjustForm)) return null;
                var lines = (List<TableColumnSeparator>)typeof(TableSnipAdjustForm).GetField("_columnSeparators", Flags).GetValue(form);
                foreach (float x in drawn)
                    lines.Add(new TableColumnSeparator { Points = { new PointF(x, 0), new PointF(x, 1) } });
                return DialogResult.OK;
            };
            try
            {
                drawn = new float[0];
                // 178 to 222pt covers Line(5) and Line(6), the Apple and Pear rows. This first cut
                // has no lines and goes to D6.
                SnipInto(book, viewer, "D6", _host.Ribbon.snipTable, RectangleF.FromLTRB(66, 178, 260, 222));
                // Separator x values are fractions of the 194pt cut width (260 - 66). For example,
                // (112 - 66) / 194 ≈ 0.237 and (136 - 66) / 194 ≈ 0.361.
                drawn = new[] { (112f - 66) / 194, (136f - 66) / 194 };
                SnipInto(book, viewer, "D2", _host.Ribbon.snipTable, RectangleF.FromLTRB(66, 178, 260, 222));
                // Three columns per row; the quantities and prices are stored as numbers.
                Assert.Equal(new object[] { "Apple", 2.0, 1.5, "Pear", 3.0, 0.75 },
                    new[] { "D2", "E2", "F2", "D3", "E3", "F3" }.Select(a => Cell(book, a)).ToArray());
                // Cut again at D2 with no lines, the one-column table clears the wider one's cells.
                drawn = new float[0];
                // Re-cutting at D2 without lines gives a one-column table, and the cells the
                // three-column table had filled are emptied.
                SnipInto(book, viewer, "D2", _host.Ribbon.snipTable, RectangleF.FromLTRB(66, 178, 260, 222));
                Assert.True(_host.WaitFor(() => Cell(book, "E2") == null && Cell(book, "F3") == null, 30000));
            }
            finally { _host.DialogHandler = null; }
            // With no lines each row is one cell.
            Assert.Null(Cell(book, "E6"));
            Assert.NotNull(Cell(book, "D7"));
        }

        [Fact]
        public void Undo_and_redo_restore_the_cell_and_its_highlight()
        {
            var (book, viewer) = Open(NewPdf());
            SnipInto(book, viewer, "B2", _host.Ribbon.snipText, Line(0, 160));
            _host.RaiseClick(_host.Ribbon.undoCysaFen);
            // Undo must remove both the cell value and its highlight; redo then brings back both.
            Assert.True(_host.WaitFor(() => Cell(book, "B2") == null && Highlight(viewer, "B2") == null, 5000));
            _host.RaiseClick(_host.Ribbon.redoCysaFen);
            Assert.True(_host.WaitFor(() => "Invoice 4711".Equals(Cell(book, "B2")) && Highlight(viewer, "B2") != null, 5000));
        }

        [Fact]
        public void Auto_move_follows_the_direction_chosen_in_the_viewer()
        {
            var (book, viewer) = Open(NewPdf());
            _host.Ui(() =>
            {
                var panel = typeof(ImageViewerControl).GetField("_navigationPanel", Flags).GetValue(viewer);
                var button = (Control)panel.GetType().GetField("_btnAutoMoveAfterSnip", Flags).GetValue(panel);
                // Down -> Right, as a click on the viewer's auto-move button.
                typeof(Control).GetMethod("OnClick", Flags).Invoke(button, new object[] { EventArgs.Empty });
            });
            SnipInto(book, viewer, "B2", _host.Ribbon.snipText, Line(0, 160));
            // After the snip, the active cell moves right to C2 instead of down to B3.
            Assert.Equal("C2", _host.Ui(() => _host.App.ActiveCell.get_Address(false, false)));
        }

        [Fact]
        public void Omit_removes_a_cut_and_its_cell()
        {
            var (book, viewer) = Open(NewPdf());
            SnipInto(book, viewer, "B2", _host.Ribbon.snipText, Line(0, 160));
            _host.RaiseClick(_host.Ribbon.omitSnip);
            // With the omit tool on, a click at the centre of the cut removes it.
            Click(viewer, Line(0, 160));
            Assert.True(_host.WaitFor(() => Highlight(viewer, "B2") == null, 5000));
            Assert.Null(Cell(book, "B2"));
            // The second click of the omit button ends the mode, as addNote and redactSnip are
            // clicked again in their tests.
            _host.RaiseClick(_host.Ribbon.omitSnip);
        }

        [Fact]
        public void Redact_blacks_out_the_region()
        {
            var (book, viewer) = Open(NewPdf());
            _host.RaiseClick(_host.Ribbon.redactSnip);
            // Line(1) covers 66 to 260pt across and 82 to 102pt down, which contains the point
            // sampled below.
            Drag(viewer, Line(1), 612);
            Assert.True(_host.WaitFor(() => viewer.DocumentManager.GetDocument(0).Highlights.Any(h => h.IsRedaction), 5000));
            _host.RaiseClick(_host.Ribbon.redactSnip);
            // The page the export writes (below its file dialog) is black over the cut, blank paper before.
            _host.Ui(() =>
            {
                var export = typeof(ImageViewerControl).GetField("_exportController", Flags).GetValue(viewer);
                using (var page = (Bitmap)export.GetType().GetMethod("RenderPageWithHighlights", Flags)
                    .Invoke(export, new object[] { viewer.DocumentManager.GetDocument(0), 1, ExportSnipFilter.RedactionsOnly }))
                {
                    // The rendered page is scaled from 612pt, so (250, 92)pt is converted to
                    // pixels before sampling.
                    float scale = page.Width / 612f;
                    Color inside = page.GetPixel((int)(250 * scale), (int)(92 * scale));
                    // Every channel below 20 counts as black.
                    Assert.True(inside.R < 20 && inside.G < 20 && inside.B < 20, inside.ToString());
                }
            });
        }

        [Fact]
        public void Note_snip_opens_the_note_editor_and_keeps_the_note_on_the_page()
        {
            var (book, viewer) = Open(NewPdf());
            _host.RaiseClick(_host.Ribbon.addNote);
            Drag(viewer, RectangleF.FromLTRB(300, 300, 400, 340), 612);
            _host.Ui(() =>
            {
                var strip = Strip(viewer);
                var editor = (RichTextBox)strip.GetType().GetField("_inlineNoteEditor", Flags).GetValue(strip);
                Assert.True(editor.Visible);
                editor.Text = "checked with bank";
                // Passing true completes the edit by keeping the typed text as the note.
                strip.GetType().GetMethod("CompleteInlineNoteEdit", Flags).Invoke(strip, new object[] { true });
            });
            HighlightEntry note = _host.Ui(() => viewer.DocumentManager.GetDocument(0).Highlights.Single(h => h.IsNoteHighlight));
            Assert.Equal("checked with bank", note.Note);
            Assert.True(note.ShowNoteOnImage);
            // The editor keeps the note in the workbook's state, so Evidence Review lists it before any save.
            Assert.Contains(_host.Ui(() => EvidenceReviewItem.BuildForWorkbook(book)), i => i.IsStandalone && i.SnipId == note.SnipId);
            _host.RaiseClick(_host.Ribbon.addNote);
        }

        [Fact]
        public void Cell_links_navigate_and_go_with_their_cells_and_sheets()
        {
            // A second page is added so the viewer can be moved away from page 1.
            var (book, viewer) = Open(TestDocuments.Pdf(NewDoc(".pdf"), Page, new[] { "Page two" }));
            SnipInto(book, viewer, "B2", _host.Ribbon.snipText, Line(0, 160));
            SnipInto(book, viewer, "C2", _host.Ribbon.snipText, Line(1));
            string key = _host.Ui(() => CysaFenCellLinkService.GetWorkbookKey(book));
            Func<string, bool> sheetHasLinks = name => _host.Ui(() => CysaFenCellLinkService.Instance.GetLinksForWorkbook(key).Any(l => l.WorksheetName == name && l.CellAddress == "B2"));

            // Selecting a linked cell, and the cell menu's go-to, bring the viewer back to the snip's page.
            Assert.Equal(2, _host.Ui(() => { viewer.GoToPage(2); return viewer.CurrentPage; }));
            // Selecting A1 first means selecting B2 is a change of selection.
            Select(book, "A1");
            Select(book, "B2");
            Assert.True(_host.WaitFor(() => viewer.CurrentPage == 1, 5000), "page " + viewer.CurrentPage);
            Assert.Equal(2, _host.Ui(() => { viewer.GoToPage(2); return viewer.CurrentPage; }));
            MenuClick("Go to CysaFen highlight");
            Assert.True(_host.WaitFor(() => viewer.CurrentPage == 1, 5000));

            // A copied sheet gets its own links; deleting the copy removes them again.
            _host.Ui(() => ((Excel.Worksheet)book.ActiveSheet).Copy(After: book.ActiveSheet));
            Assert.True(sheetHasLinks("Sheet1 (2)"));
            _host.Ui(() => ((Excel.Worksheet)book.Worksheets["Sheet1 (2)"]).Delete());
            Assert.False(sheetHasLinks("Sheet1 (2)"));
            Assert.True(sheetHasLinks("Sheet1"));

            // The cell menu's remove-cut and emptying a linked cell each take the highlight away.
            _host.Ui(() => ((Excel.Worksheet)book.Worksheets["Sheet1"]).Activate());
            Select(book, "B2");
            MenuClick("Remove CysaFen cut");
            Assert.True(_host.WaitFor(() => Highlight(viewer, "B2") == null, 5000));
            _host.Ui(() => Range(book, "C2").Value2 = null);
            Assert.True(_host.WaitFor(() => Highlight(viewer, "C2") == null, 5000));
        }

        [Fact]
        public void Save_and_reopen_bring_back_links_colours_and_highlights()
        {
            // Page 2 carries "Credit 555", which must be gone after the page is removed.
            string pdf = TestDocuments.Pdf(NewDoc(".pdf"), Page, new[] { "Credit 555" });
            var (book, viewer) = Open(pdf);
            SnipInto(book, viewer, "B2", _host.Ribbon.snipText, Line(0, 160));
            SnipInto(book, viewer, "I2", _host.Ribbon.errorSnip, Line(1));
            SnipInto(book, viewer, "C2", _host.Ribbon.snipText, Line(0, 160), page: 2);
            // Removing the pages without error cuts takes page 2's snip out of the cell links too.
            _host.ClearMessages();
            // Page 1 has the error snip in I2 and is kept. Page 2 has only the text snip for C2,
            // so it is removed along with that one reference.
            _host.RaiseClick(_host.Ribbon.removeNoExceptionSnips);
            Assert.Contains(_host.Messages, m => m.Contains("1 page(s) removed. Removed 1 reference."));
            string path = Path.Combine(TestDocuments.NewFolder(), "book.xlsx");
            _host.Ui(() => { book.SaveAs(path); book.Close(false); });
            // With the PDF deleted, only the copy embedded in the saved workbook can supply the
            // document.
            File.Delete(pdf);
            // What the viewer still shows goes, so the highlight can only come back from the saved state.
            _host.Ui(() => { for (int i = 0; i < viewer.DocumentManager.Count; i++) viewer.DocumentManager.GetDocument(i).Highlights.Clear(); });
            Excel.Workbook reopened = _host.Ui(() => _host.App.Workbooks.Open(path));
            // The reopened workbook's window has a viewer of its own, filled from the workbook's state.
            ImageViewerControl shown = _host.Ui(() => _host.Ribbon.GetOrCreateImageViewer(false));
            Assert.True(_host.WaitFor(() => Highlight(shown, "B2") != null, 15000));
            // The embedded copy comes back with the kept page only: its snips, and its text alone (read as AI extraction reads it) for search.
            DocumentEntry doc = _host.Ui(() => shown.DocumentManager.GetDocument(0));
            // Loads the embedded copy's text so Search can run on it.
            Assert.True(_host.Ui(() => shown.DocumentManager.TryEnsureEmbeddedText(doc)));
            _host.Ui(() =>
            {
                // Only the kept page is in the embedded copy. That is why "Credit" finds nothing
                // and C2 has no link.
                Assert.Equal(1, doc.PageCount);
                Assert.NotNull(Highlight(shown, "I2"));
                Assert.Null(Highlight(shown, "C2"));
                Assert.False(CysaFenCellLinkService.Instance.TryGetByCell(Range(reopened, "C2"), out _));
                Assert.NotEmpty(doc.Search("Invoice", false, 1));
                Assert.Empty(doc.Search("Credit", false, 1));
                Assert.Equal("Invoice 4711", Range(reopened, "B2").Value2);
                // The highlight and the cell link both keep the text snip colour after reopening.
                Assert.Equal(SnipColors.Text.ToArgb(), Highlight(shown, "B2").Color.ToArgb());
                Assert.True(CysaFenCellLinkService.Instance.TryGetByCell(Range(reopened, "B2"), out var link));
                Assert.Equal(SnipColors.Text.ToArgb(), link.Color.ToArgb());
            });
        }

        [Fact]
        public void Links_keep_their_cells_after_a_sheet_rename_and_a_save_as()
        {
            var (book, viewer) = Open(NewPdf());
            SnipInto(book, viewer, "B2", _host.Ribbon.snipText, Line(0, 160));
            _host.Ui(() => ((Excel.Worksheet)book.ActiveSheet).Name = "Costs");
            // Save As as the host window's File menu does it once its dialog has a file name.
            _host.Ui(() => book.GetType().GetMethod("SaveAsFromUi", Flags).Invoke(book, new object[] { Path.Combine(TestDocuments.NewFolder(), "renamed.xlsx") }));
            // The link is found under the new file's key and the new sheet name.
            Assert.True(_host.Ui(() => CysaFenCellLinkService.Instance.TryGetByCell(Range(book, "B2"), out _)));
        }

        /// <summary>
        /// Clicks the first control in Excel's "Cell" context bar with this caption; First throws
        /// if there is none.
        /// </summary>
        private void MenuClick(string caption) => _host.Ui(() =>
            ((Microsoft.Office.Core.CommandBarButton)_host.App.CommandBars["Cell"].Controls.Cast<Microsoft.Office.Core.CommandBarControl>().First(c => c.Caption == caption)).PerformClick());

        private static Control Strip(ImageViewerControl viewer) => (Control)typeof(ImageViewerControl).GetField("_continuousStrip", Flags).GetValue(viewer);

        /// <summary>
        /// Sends down, up and click at the rectangle's centre, the sequence a real click produces.
        /// </summary>
        private void Click(ImageViewerControl viewer, RectangleF r, int page = 1)
        {
            _host.Ui(() =>
            {
                Point p = ToClient(viewer, page, r.Left + r.Width / 2, r.Top + r.Height / 2, 612);
                Mouse(Strip(viewer), "OnMouseDown", p);
                Mouse(Strip(viewer), "OnMouseUp", p);
                Mouse(Strip(viewer), "OnMouseClick", p);
            });
        }

        /// <summary>
        /// scale = strip page width in logical pixels / page width in units. For example, a
        /// 1224-pixel page with pageWidth 612 gives scale 2, so (66, 58) becomes image point (132,
        /// 116). A 1x1 rectangle there is mapped to client coordinates and its corner returned; the
        /// int casts truncate.
        /// </summary>
        private static Point ToClient(ImageViewerControl viewer, int page, float x, float y, float pageWidth)
        {
            var strip = Strip(viewer);
            var size = (Size)strip.GetType().GetMethod("PageLogicalPixelSize", Flags).Invoke(strip, new object[] { page });
            float scale = size.Width / pageWidth;
            return ((Rectangle)strip.GetType().GetMethod("PageImageRectToClientRect").Invoke(strip, new object[] { page, new Rectangle((int)(x * scale), (int)(y * scale), 1, 1) })).Location;
        }

        private (Excel.Workbook, ImageViewerControl) Open(params string[] paths)
        {
            _host.ClearMessages();
            return _host.Ui(() =>
            {
                Excel.Workbook book = _host.App.Workbooks.Add();
                ImageViewerControl viewer = _host.Ribbon.GetOrCreateImageViewer(createIfMissing: true);
                // A headless import needs no file dialog; a failure fails the test with the
                // reported error.
                bool ok = viewer.ImportDocumentsHeadless(book, paths, null, out _, out _, out _, out string error);
                Assert.True(ok, error);
                return (book, viewer);
            });
        }

        /// <summary>Drags the left mouse button over a page from corner to corner of the rectangle, given in
        /// the page's units from its top left (PDF points, PNG pixels), on the viewer's page strip as a mouse does.</summary>
        private void Drag(ImageViewerControl viewer, RectangleF r, float pageWidth, int page = 1)
        {
            var strip = Strip(viewer);
            // Until the page has a width in logical pixels, ToClient would scale every point to
            // zero, so the drag waits for it.
            Assert.True(_host.WaitFor(() => ((Size)strip.GetType().GetMethod("PageLogicalPixelSize", Flags).Invoke(strip, new object[] { page })).Width > 0, 15000));
            _host.Ui(() =>
            {
                // Press at the top-left corner, move to the bottom-right corner and release there.
                Mouse(strip, "OnMouseDown", ToClient(viewer, page, r.Left, r.Top, pageWidth));
                Mouse(strip, "OnMouseMove", ToClient(viewer, page, r.Right, r.Bottom, pageWidth));
                Mouse(strip, "OnMouseUp", ToClient(viewer, page, r.Right, r.Bottom, pageWidth));
            });
        }

        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.NonPublic;

        /// <summary>
        /// The click count is 1 only for OnMouseUp and 0 for the other events. The wheel delta is
        /// always 0.
        /// </summary>
        private static void Mouse(Control control, string method, Point at) =>
            control.GetType().GetMethod(method, Flags)
                .Invoke(control, new object[] { new MouseEventArgs(MouseButtons.Left, method == "OnMouseUp" ? 1 : 0, at.X, at.Y, 0) });
    }
}
