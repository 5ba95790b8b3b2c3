using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ExcelAddIn1;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace CysaFen.AddIn.Tests
{
    /// <summary>The add-in's OCR path: its own OcrService / DocumentManager calling the easy.exe
    /// workers that the add-in started at startup.</summary>
    [Collection("AddIn")]
    public class OcrTests
    {
        private static readonly TimeSpan Limit = TimeSpan.FromSeconds(60);
        private readonly AddInFixture _host;
        public OcrTests(AddInFixture host) { _host = host; }

        private static T Within<T>(Task<T> task)
        {
            Assert.True(task.Wait(Limit), "The OCR call did not finish in time.");
            return task.Result;
        }

        private DocumentEntry[] Open(params string[] paths)
        {
            ImageViewerControl viewer = _host.Ui(() => _host.Ribbon.GetViewerForActiveWindow(createIfMissing: true, ensureVisible: true));
            _host.Ui(() => viewer.LoadDocuments(paths));
            DocumentManager documents = viewer.DocumentManager;
            var loaded = _host.Ui(() => paths.Select(p => documents.GetDocument(documents.GetDocumentIndex(p))).ToArray());
            foreach (DocumentEntry doc in loaded)
                Assert.True(documents.EnsureOcrDataLoadedAsync(doc, prioritizeCurrentRequest: true).Wait(Limit));
            return loaded;
        }

        [Fact]
        public void Opened_png_and_pdf_get_their_words_from_the_worker()
        {
            string dir = TestDocuments.NewFolder();
            string png = TestDocuments.Png(Path.Combine(dir, "scan.png"), "Invoice total 4250", "Paid by Meridian");
            string pdf = TestDocuments.Pdf(Path.Combine(dir, "two.pdf"), new[] { "Statement of accounts" }, new[] { "Closing balance Quixotic" });
            DocumentEntry[] docs = Open(png, pdf);

            var onPng = docs[0].Search("meridian", false, 1);
            var onPdf = docs[1].Search("quixotic", false, 1);
            Assert.Equal("Meridian", Assert.Single(onPng).MatchedText);
            Assert.Equal(2, Assert.Single(onPdf).PageIndex);
            // The PDF's words are the worker's (pdftotext), not only the viewer's own embedded text.
            Assert.Equal("pdf", onPdf[0].TextElement.Type);
        }

        [Fact]
        public void Text_snip_over_a_word_of_the_png_writes_it_into_the_active_cell()
        {
            string png = TestDocuments.Png(Path.Combine(TestDocuments.NewFolder(), "word.png"), "Receipt Halvorsen 12");
            BoundingBox box = Assert.Single(Open(png)[0].Search("halvorsen", false, 1)).TextElement.Bbox;
            var selection = Rectangle.FromLTRB((int)box.X1 - 8, (int)box.Y1 - 8, (int)box.X3 + 8, (int)box.Y3 + 8);
            var service = new OcrService(new OcrWorker(), new ExcelService());
            Excel.Range cell = _host.Ui(() =>
            {
                Excel.Worksheet sheet = (Excel.Worksheet)_host.App.Workbooks.Add().ActiveSheet;
                sheet.Range["C3"].Select();
                return sheet.Range["C3"];
            });

            using (var image = new Bitmap(png))
            {
                OcrResult result = Within(_host.Ui(() => service.ProcessTextOcrAsync(image, selection, "/ocr", 1, png)));
                Assert.True(result.Success, result.ErrorMessage);
            }
            Assert.Equal("Halvorsen", _host.Ui(() => Convert.ToString(cell.Value2)).Trim());
        }

        [Fact]
        public void A_worker_error_comes_back_as_the_add_in_pipe_worker_error()
        {
            string missing = Path.Combine(TestDocuments.NewFolder(), "gone.png");
            var service = new OcrService(new OcrWorker(), new ExcelService());

            var error = Assert.Throws<AggregateException>(() => service.InitializeImageAsync(missing).Wait(Limit));
            var pipeError = Assert.IsType<InvalidOperationException>(error.InnerException);
            Assert.StartsWith("Pipe worker error: ", pipeError.Message);
            Assert.Contains(missing, pipeError.Message);
        }
    }
}
