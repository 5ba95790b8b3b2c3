/*
 * Runs inside the test process against the loaded add-in through a shared fixture: Ui runs a
 * delegate on Excel's thread and returns its result, and WaitFor polls a condition until it holds
 * or the timeout passes. The first test checks the state after start. The start workbook has
 * exactly one "CysaFen" task pane, whose viewer holds one document zoomed past 25%. The Cell
 * context menu carries the add-in's commands, and one of them reports back through the fixture's
 * message log. The second test links a cell to a generated PDF through a comment, selects the
 * cell, waits for the viewer to show the linked page, then clears the cell and expects the comment
 * to be gone.
 */
using System.IO;
using System.Linq;
using ExcelAddIn1;
using Microsoft.Office.Core;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace CysaFen.AddIn.Tests
{
    [Collection("AddIn")]
    public class StartTests
    {
        /// <summary>
        /// Comes with the "AddIn" collection; tests in one xUnit collection never run in parallel,
        /// so they take turns driving the same Excel and see each other's workbooks and messages.
        /// </summary>
        private readonly AddInFixture _host;
        public StartTests(AddInFixture host) { _host = host; }

        [Fact]
        public void Start_adds_the_ribbon_and_the_cell_menu_whose_commands_reach_the_add_in()
        {
            // Empties the log first, so the assertion at the end only passes on a message raised
            // by the click in this test.
            _host.ClearMessages();
            // The workbook on the command line linked a document: its one viewer comes back fitted, not doubled.
            Excel.Window start = _host.Ui(() => { _host.App.Workbooks[1].Activate(); return _host.App.ActiveWindow; });
            // Must hand back the viewer made at start: the single-pane assertion below fails if
            // this call adds a second pane for the start window.
            ImageViewerControl viewer = _host.Ui(() => _host.Ribbon.GetOrCreateImageViewer(true));
            // One document and a zoom above 25% means the linked document was loaded once and the
            // strip has been fitted to the pane.
            Assert.True(_host.WaitFor(() => viewer.DocumentManager.Count == 1 && Strip(viewer).ZoomPercent > 25, 20000));
            Assert.Single(_host.Ui(() => _host.AddIn.CustomTaskPanes.Where(p => p.Title == "CysaFen" && p.Window == start).ToList()));
            _host.Ui(() =>
            {
                Assert.NotNull(_host.Ribbon.toggleViewer);
                _host.App.Workbooks.Add();
                CommandBar cell = _host.App.CommandBars["Cell"];
                var captions = cell.Controls.Cast<CommandBarControl>().Select(c => c.Caption).ToList();
                Assert.Contains(captions, c => c.Contains("Go to"));
                Assert.Contains(captions, c => c.Contains("Remove"));
                // Single throws unless the Cell menu holds exactly one popup, and that popup must
                // hold seven controls.
                CommandBarPopup review = cell.Controls.OfType<CommandBarPopup>().Single();
                Assert.Equal(7, review.Controls.Cast<CommandBarControl>().Count());
                // The active workbook is the one just added, so no selected cell is linked and the
                // first command must answer with the not-linked message.
                review.Controls.OfType<CommandBarButton>().First().PerformClick();
            });
            Assert.Contains(_host.Messages, m => m.Contains("The selected cell is not linked to a CysaFen cut."));
        }

        /// <summary>
        /// Reads the viewer's private strip by reflection; if the field is renamed, GetField
        /// returns null and every caller of Strip fails.
        /// </summary>
        internal static ContinuousPageStripPanel Strip(ImageViewerControl viewer) => (ContinuousPageStripPanel)typeof(ImageViewerControl)
            .GetField("_continuousStrip", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(viewer);

        [Fact]
        public void Selecting_a_linked_cell_opens_its_page_in_the_viewer_and_clearing_the_cell_drops_the_link()
        {
            // One array per page, so "Invoice 1001" is on page 1 and "Total 250.00" on page 2.
            string pdf = TestDocuments.Pdf(Path.Combine(TestDocuments.NewFolder(), "evidence.pdf"),
                new[] { "Invoice 1001" }, new[] { "Total 250.00" });
            Excel.Range linked = _host.Ui(() =>
            {
                var sheet = (Excel.Worksheet)_host.App.Workbooks.Add().Worksheets[1];
                Excel.Range cell = sheet.Range["B2"];
                cell.Value2 = 250;
                // The pipe-separated text after the PDF path names page 2, which is the page the
                // wait below expects the viewer to reach.
                cell.AddComment("#snip:highlight:" + pdf + "|2|72,72,200,30|#FFD666");
                // Selecting A1 first makes the later selection of B2 a real change of selection in
                // the new sheet.
                sheet.Range["A1"].Select();
                cell.Select();
                return cell;
            });

            Assert.True(_host.WaitFor(() =>
            {
                // The viewer or its document manager can still be null early on; the
                // null-conditionals turn that into a false poll instead of an exception.
                ImageViewerControl viewer = _host.Ribbon.GetViewerForActiveWindow();
                return viewer?.DocumentManager?.GetDocumentIndex(pdf) >= 0 && viewer.CurrentPage == 2;
            }, 20000), "The selection did not bring the viewer to the linked page.");

            // Emptying the linked cell (SheetChange) removes its highlight link.
            _host.Ui(() => linked.ClearContents());
            // Clearing the contents must also delete the comment that carried the link.
            Assert.Null(_host.Ui(() => linked.Comment));
        }
    }
}
