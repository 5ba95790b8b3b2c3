using System;
using System.IO;
using ExcelAddIn1;
using Xunit;

namespace CysaFen.AddIn.Tests
{
    /// <summary>The add-in's OCR path: its own OcrService calling the easy.exe workers that the
    /// add-in started at startup (words and text snips through it: ViewerTests, SnipTests).</summary>
    [Collection("AddIn")]
    public class OcrTests
    {
        private static readonly TimeSpan Limit = TimeSpan.FromSeconds(60);
        private readonly AddInFixture _host;
        public OcrTests(AddInFixture host) { _host = host; }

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
