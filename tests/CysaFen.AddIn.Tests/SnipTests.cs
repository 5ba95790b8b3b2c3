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
using Xunit.Abstractions;
using Excel = Microsoft.Office.Interop.Excel;

namespace CysaFen.AddIn.Tests
{
    [Collection("AddIn")]
    public class SnipTests
    {
        private readonly AddInFixture _host;
        private readonly ITestOutputHelper _out;
        public SnipTests(AddInFixture host, ITestOutputHelper output) { _host = host; _out = output; }

        private static readonly string[] Page = { "Invoice 4711", "Total 120.50", "10", "20", "30.5", "Apple    2    1.50", "Pear    3    0.75" };

        // A line of the test PDF: its words from x=72pt, baseline 72+24*i pt from the top.
        private static RectangleF Line(int i, float right = 260) => RectangleF.FromLTRB(66, 58 + 24 * i, right, 78 + 24 * i);

        private object Cell(Excel.Workbook book, string a) => _host.Ui(() => (object)((Excel.Worksheet)book.ActiveSheet).Range[a].Value2);

        private void Select(Excel.Workbook book, string a) => _host.Ui(() => ((Excel.Worksheet)book.ActiveSheet).Range[a].Select());

        private void Snip(ImageViewerControl viewer, RibbonToggleButton toggle, RectangleF rect, float pageWidth = 612)
        {
            _host.Ui(() => toggle.Checked = false);
            _host.RaiseClick(toggle);
            Drag(viewer, rect, pageWidth);
        }

        private string NewPdf() => TestDocuments.Pdf(Path.Combine(TestDocuments.NewFolder(), "a.pdf"), Page);

        private Excel.Range Range(Excel.Workbook book, string a) => ((Excel.Worksheet)book.ActiveSheet).Range[a];

        private HighlightEntry Highlight(ImageViewerControl viewer, string cell) =>
            _host.Ui(() => viewer.DocumentManager.GetDocument(0).Highlights.FirstOrDefault(h => h.CellAddress == cell));

        /// <summary>Cuts with the toggle into the cell and waits until the cell is written.</summary>
        private void SnipInto(Excel.Workbook book, ImageViewerControl viewer, string cell, RibbonToggleButton toggle, RectangleF rect, float pageWidth = 612)
        {
            Select(book, cell);
            Snip(viewer, toggle, rect, pageWidth);
            Assert.True(_host.WaitFor(() => Cell(book, cell) != null, 30000), "no result in " + cell + ": " + string.Join("|", _host.Messages));
        }

        [Fact]
        public void Text_snip_on_a_pdf_word_writes_text_colour_and_link_and_moves_down()
        {
            var (book, viewer) = Open(NewPdf());
            SnipInto(book, viewer, "B2", _host.Ribbon.snipText, Line(0, 160));
            _host.Ui(() =>
            {
                Assert.Equal("Invoice 4711", Range(book, "B2").Value2);
                Assert.Equal((double)ColorTranslator.ToOle(Utils.SoftenForCellFill(SnipColors.Text, 0.78f)), Convert.ToDouble(Range(book, "B2").Interior.Color));
                HighlightEntry h = Highlight(viewer, "B2");
                Assert.Equal("Sheet1", h.WorksheetName);
                Assert.Equal("='Sheet1'!$B$2", book.Names.Item(h.AnchorName).RefersTo);
                Assert.Equal("B3", _host.App.ActiveCell.get_Address(false, false));
            });
        }

        [Fact]
        public void Text_snip_on_a_png_reads_the_words_through_the_ocr_worker()
        {
            var (book, viewer) = Open(TestDocuments.Png(Path.Combine(TestDocuments.NewFolder(), "a.png"), "Invoice 4711", "Total 120.50"));
            SnipInto(book, viewer, "B2", _host.Ribbon.snipText, RectangleF.FromLTRB(40, 40, 400, 110), 1200);
            Assert.Equal("Invoice 4711", Cell(book, "B2"));
            Assert.NotNull(Highlight(viewer, "B2"));
        }

        [Fact]
        public void Snip_over_an_empty_area_writes_the_no_text_marker()
        {
            var (book, viewer) = Open(NewPdf());
            SnipInto(book, viewer, "B2", _host.Ribbon.snipText, RectangleF.FromLTRB(300, 500, 400, 600));
            Assert.Equal("[No text detected]", Cell(book, "B2"));
        }

        [Fact]
        public void Sum_snip_writes_the_sum_formula_of_the_numbers_cut()
        {
            var (book, viewer) = Open(NewPdf());
            SnipInto(book, viewer, "C2", _host.Ribbon.sumSnip, RectangleF.FromLTRB(66, 106, 120, 174));
            _host.Ui(() =>
            {
                Assert.Equal("= 10 + 20 + 30.5", Range(book, "C2").Formula);
                Assert.Equal(60.5, Range(book, "C2").Value2);
            });
        }

        [Fact]
        public void Tick_and_error_snips_write_their_markers()
        {
            var (book, viewer) = Open(NewPdf());
            SnipInto(book, viewer, "H2", _host.Ribbon.tickSnip, Line(1));
            SnipInto(book, viewer, "I2", _host.Ribbon.errorSnip, Line(1));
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
            _host.DialogHandler = form =>
            {
                if (!(form is TableSnipAdjustForm)) return null;
                var lines = (List<TableColumnSeparator>)typeof(TableSnipAdjustForm).GetField("_columnSeparators", Flags).GetValue(form);
                foreach (float x in new[] { (112f - 66) / 194, (136f - 66) / 194 })
                    lines.Add(new TableColumnSeparator { Points = { new PointF(x, 0), new PointF(x, 1) } });
                return DialogResult.OK;
            };
            try
            {
                SnipInto(book, viewer, "D2", _host.Ribbon.snipTable, RectangleF.FromLTRB(66, 178, 260, 222));
            }
            finally { _host.DialogHandler = null; }
            Dump(book, viewer, "D2,E2,F2,D3,E3,F3,D4");
            Assert.Equal(new object[] { "Apple", 2.0, 1.5, "Pear", 3.0, 0.75 },
                new[] { "D2", "E2", "F2", "D3", "E3", "F3" }.Select(a => Cell(book, a)).ToArray());
        }

        [Fact]
        public void Undo_and_redo_restore_the_cell_and_its_highlight()
        {
            var (book, viewer) = Open(NewPdf());
            SnipInto(book, viewer, "B2", _host.Ribbon.snipText, Line(0, 160));
            _host.RaiseClick(_host.Ribbon.undoCysaFen);
            _host.WaitFor(() => Cell(book, "B2") == null, 3000);
            Dump(book, viewer, "B2");
            _out.WriteLine("redo pending " + _host.Ui(() => CysaFenSnipUndoService.Instance.HasRedoPending));
            Assert.True(_host.WaitFor(() => Cell(book, "B2") == null && Highlight(viewer, "B2") == null, 5000));
            _host.RaiseClick(_host.Ribbon.redoCysaFen);
            _host.WaitFor(() => Cell(book, "B2") != null, 3000);
            Dump(book, viewer, "B2");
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
            Assert.Equal("C2", _host.Ui(() => _host.App.ActiveCell.get_Address(false, false)));
        }

        [Fact]
        public void Omit_removes_a_cut_and_its_cell()
        {
            var (book, viewer) = Open(NewPdf());
            SnipInto(book, viewer, "B2", _host.Ribbon.snipText, Line(0, 160));
            _host.RaiseClick(_host.Ribbon.omitSnip);
            Click(viewer, Line(0, 160));
            Assert.True(_host.WaitFor(() => Highlight(viewer, "B2") == null, 5000));
            Dump(book, viewer, "B2");
            Assert.Null(Cell(book, "B2"));
            _host.RaiseClick(_host.Ribbon.omitSnip);
        }

        [Fact]
        public void Redact_blacks_out_the_region()
        {
            var (book, viewer) = Open(NewPdf());
            _host.RaiseClick(_host.Ribbon.redactSnip);
            Drag(viewer, Line(1), 612);
            Assert.True(_host.WaitFor(() => viewer.DocumentManager.GetDocument(0).Highlights.Any(h => h.IsRedaction), 5000));
            _host.RaiseClick(_host.Ribbon.redactSnip);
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
                strip.GetType().GetMethod("CompleteInlineNoteEdit", Flags).Invoke(strip, new object[] { true });
            });
            HighlightEntry note = _host.Ui(() => viewer.DocumentManager.GetDocument(0).Highlights.Single(h => h.IsNoteHighlight));
            Assert.Equal("checked with bank", note.Note);
            Assert.True(note.ShowNoteOnImage);
            _host.RaiseClick(_host.Ribbon.addNote);
        }

        private void Dump(Excel.Workbook book, ImageViewerControl viewer, string cells)
        {
            _host.Ui(() =>
            {
                var sheet = (Excel.Worksheet)book.ActiveSheet;
                foreach (string a in cells.Split(','))
                {
                    var r = sheet.Range[a];
                    _out.WriteLine($"{a}: v={r.Value2} f={r.Formula} c={r.Interior.Color}");
                }
                _out.WriteLine("active=" + _host.App.ActiveCell.get_Address(false, false));
                var doc = viewer.DocumentManager.GetDocument(0);
                foreach (var h in doc.Highlights) _out.WriteLine($"hl {h.Page} {h.Rect} {h.SnipEndpoint} cell={h.CellAddress} ws={h.WorksheetName} anchor={h.AnchorName} red={h.IsRedaction} note={h.Note}");
                _out.WriteLine("msgs=" + string.Join("|", _host.Messages));
                string key = CysaFenCellLinkService.GetWorkbookKey(book);
                _out.WriteLine("links " + string.Join(",", CysaFenCellLinkService.Instance.GetLinksForWorkbook(key).Select(l => l.CellAddress + "/" + l.SnipId + "/" + l.Color)));
                var st = CysaFenCellLinkService.Instance.GetCachedState(key);
                foreach (var d in st?.Documents ?? new List<CysaFenDocumentState>()) _out.WriteLine("state doc " + d.OriginalPath + " hl " + string.Join(",", d.Highlights.Select(h => h.CellAddress + "/" + h.SnipId)));
            });
        }

        private static Control Strip(ImageViewerControl viewer) => (Control)typeof(ImageViewerControl).GetField("_continuousStrip", Flags).GetValue(viewer);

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
                bool ok = viewer.ImportDocumentsHeadless(book, paths, null, out var loaded, out _, out _, out string error);
                Assert.True(ok, error);
                return (book, viewer);
            });
        }

        /// <summary>Drags the left mouse button over a page from corner to corner of the rectangle, given in
        /// the page's units from its top left (PDF points, PNG pixels), on the viewer's page strip as a mouse does.</summary>
        private void Drag(ImageViewerControl viewer, RectangleF r, float pageWidth, int page = 1)
        {
            var strip = Strip(viewer);
            Assert.True(_host.WaitFor(() => ((Size)strip.GetType().GetMethod("PageLogicalPixelSize", Flags).Invoke(strip, new object[] { page })).Width > 0, 15000));
            _host.Ui(() =>
            {
                Mouse(strip, "OnMouseDown", ToClient(viewer, page, r.Left, r.Top, pageWidth));
                Mouse(strip, "OnMouseMove", ToClient(viewer, page, r.Right, r.Bottom, pageWidth));
                Mouse(strip, "OnMouseUp", ToClient(viewer, page, r.Right, r.Bottom, pageWidth));
            });
        }

        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.NonPublic;

        private static void Mouse(Control control, string method, Point at) =>
            control.GetType().GetMethod(method, Flags)
                .Invoke(control, new object[] { new MouseEventArgs(MouseButtons.Left, method == "OnMouseUp" ? 1 : 0, at.X, at.Y, 0) });
    }
}
