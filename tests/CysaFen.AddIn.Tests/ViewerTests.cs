/*
 * Runs the add-in inside a live spreadsheet host, reached through the shared AddInFixture, to test
 * importing, viewing, searching, removing, exporting and persisting documents. The tests create
 * workbooks, press ribbon buttons with RaiseClick, and answer the dialogs those buttons open by
 * setting DialogHandler just before the click. UI work goes through _host.Ui, and asynchronous
 * results such as loading, OCR and search are polled with WaitFor under a timeout, with the host's
 * Messages joined into the failure text. Private controls and methods are reached by reflection
 * through Field and Invoke, and ImportIntoNewWorkbook bundles the common setup.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ExcelAddIn1;
using Xunit;

namespace CysaFen.AddIn.Tests
{
    /// <summary>
    /// Tests in the same xUnit collection run one after another rather than in parallel, which
    /// these need because they all drive one host application, its ribbon and its dialog handler.
    /// </summary>
    [Collection("AddIn")]
    public class ViewerTests
    {
        /// <summary>
        /// Shared fixture that gives access to the application, the ribbon, the dialog handler, the
        /// message log, UI-thread calls and polling.
        /// </summary>
        private readonly AddInFixture _host;
        public ViewerTests(AddInFixture host) { _host = host; }

        /// <summary>
        /// Each array is one PDF page's lines. "Invoice 4711" is on both pages, so a search for
        /// 4711 finds two matches.
        /// </summary>
        private static readonly string[] PageOne = { "Invoice 4711", "Total 120.50" };
        private static readonly string[] PageTwo = { "Delivery note", "Invoice 4711 shipped" };

        [Fact]
        public void Import_from_the_viewer_placeholder_and_the_ribbon_adds_png_pdf_and_docx_as_pdf()
        {
            string dir = TestDocuments.NewFolder();
            string png = TestDocuments.Png(Path.Combine(dir, "receipt.png"), "Receipt 1234");
            _host.Ui(() => _host.App.Workbooks.Add());
            ImageViewerControl viewer = _host.Ui(() => _host.Ribbon.GetOrCreateImageViewer(true));
            // The handler is set before the click so that the file dialog the click opens is
            // answered. It is cleared in finally so a later dialog on the shared host is not
            // answered with these files.
            _host.DialogHandler = f => ChooseFiles(f, png);
            try
            {
                _host.Ui(() =>
                {
                    var box = Field<CustomImageBox>(viewer, "imageViewer");
                    Assert.Null(box.Image);
                    // The click is aimed at the centre of the placeholder rectangle, so the box's
                    // own hit test sees it inside. For example, bounds (20,30,200,100) give the
                    // point (120,80).
                    Rectangle placeholder = (Rectangle)Invoke(box, "GetPlaceholderBounds");
                    var centre = new Point(placeholder.X + placeholder.Width / 2, placeholder.Y + placeholder.Height / 2);
                    Invoke(box, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, centre.X, centre.Y, 0));
                });
            }
            finally { _host.DialogHandler = null; }
            // Import finishes asynchronously, so the count is polled for up to 30 s.
            Assert.True(_host.WaitFor(() => viewer.DocumentManager.Count == 1, 30000), string.Join("|", _host.Messages));

            // A two-page PDF and a one-paragraph Word file are picked in one dialog, which adds
            // two more documents.
            _host.DialogHandler = f => ChooseFiles(f, TestDocuments.Pdf(Path.Combine(dir, "two.pdf"), PageOne, PageTwo), Docx(Path.Combine(dir, "letter.docx"), "Letter 5150"));
            try { _host.RaiseClick(_host.Ribbon.import); }
            finally { _host.DialogHandler = null; }
            Assert.True(_host.WaitFor(() => viewer.DocumentManager.Count == 3, 60000), string.Join("|", _host.Messages));
            _host.Ui(() =>
            {
                // Documents follow import order (png, pdf, docx), which gives page counts 1, 2 and
                // 1. The docx at index 2 reports IsPdf, so it was converted on import.
                var docs = Enumerable.Range(0, 3).Select(viewer.DocumentManager.GetDocument).ToList();
                Assert.Equal(new[] { 1, 2, 1 }, docs.Select(d => d.PageCount));
                Assert.True(docs[2].IsPdf);
                // The document selector combo inside the navigation panel must list every loaded
                // document.
                var selector = Field<ComboBox>(Field<object>(viewer, "_navigationPanel"), "_comboDocuments");
                Assert.Equal(3, selector.Items.Count);
            });
        }

        [Fact]
        public void Import_of_files_that_are_not_documents_gets_the_code_messages_and_keeps_nothing_of_them()
        {
            string dir = TestDocuments.NewFolder();
            string bad = Path.Combine(dir, "notes.pdf");
            // A .pdf whose content is not PDF and a plain .txt file each trigger a different
            // failure message.
            File.WriteAllText(bad, "not a pdf");
            string text = Path.Combine(dir, "notes.txt");
            File.WriteAllText(text, "plain text");
            // A valid PDF is loaded first so that there is a document for search to be enabled on.
            ImageViewerControl viewer = ImportIntoNewWorkbook(TestDocuments.Pdf(Path.Combine(dir, "two.pdf"), PageOne, PageTwo));
            var box = _host.Ui(() => Field<TextBox>(Field<object>(viewer, "_navigationPanel"), "_txtSearch"));
            // The wait comes before ClearMessages so that messages from this first import cannot
            // satisfy the checks below.
            Assert.True(_host.WaitFor(() => box.Enabled, 20000));
            _host.ClearMessages();
            _host.DialogHandler = f => ChooseFiles(f, bad, text);
            try { _host.RaiseClick(_host.Ribbon.import); }
            finally { _host.DialogHandler = null; }
            // Polls until more than two messages have arrived. The two checks that follow then
            // need one message naming each bad file.
            Assert.True(_host.WaitFor(() => _host.Messages.Count > 2, 20000), string.Join("|", _host.Messages));
            Assert.Contains(_host.Messages, m => m.Contains("Could not load '") && m.Contains("notes.pdf"));
            Assert.Contains(_host.Messages, m => m.Contains("Unsupported file type") && m.Contains("notes.txt"));
            // Only the document that loaded is kept in the workbook, and search stays on for it.
            _host.Ui(() =>
            {
                // Reads the sources embedded in the workbook itself. The failed files must not
                // appear there.
                Assert.Equal(new[] { "two.pdf" }, new EmbeddedSourceStore().ListEmbeddedSources(_host.App.ActiveWorkbook).Select(e => e.FileName));
                Assert.True(box.Enabled);
            });
        }

        [Fact]
        public void View_turns_pages_zooms_and_moves_to_the_external_window_and_back()
        {
            string dir = TestDocuments.NewFolder();
            ImageViewerControl viewer = ImportIntoNewWorkbook(TestDocuments.Pdf(Path.Combine(dir, "three.pdf"), PageOne, PageTwo, PageOne),
                TestDocuments.Png(Path.Combine(dir, "one.png"), "Receipt 1234"));
            var nav = _host.Ui(() => Field<object>(viewer, "_navigationPanel"));
            // The continuous page strip: Next scrolls it by a line, a typed page number jumps.
            var strip = _host.Ui(() => Field<object>(viewer, "_continuousStrip"));
            // Records the strip's scroll offset before Next, so its effect shows as a larger
            // offset.
            int top = _host.Ui(() => (int)Invoke(strip, "GetDocumentScrollY"));
            _host.Ui(() => Field<Button>(nav, "_btnNextPage").PerformClick());
            Assert.True(_host.WaitFor(() => (int)Invoke(strip, "GetDocumentScrollY") > top, 5000));
            // Setting the text and calling SubmitPageInput submits the page number without a key
            // event.
            _host.Ui(() => { Field<TextBox>(nav, "_txtPageNumber").Text = "2"; Invoke(nav, "SubmitPageInput"); });
            Assert.True(_host.WaitFor(() => viewer.CurrentPage == 2, 10000));
            // From page 3 to a one-page document: its page is in view, not a grey strip left scrolled away.
            _host.Ui(() => { Field<TextBox>(nav, "_txtPageNumber").Text = "3"; Invoke(nav, "SubmitPageInput"); });
            Assert.True(_host.WaitFor(() => viewer.CurrentPage == 3, 10000));
            // Index 1 is the one-page PNG, selected while the PDF is on page 3.
            _host.Ui(() => Field<ComboBox>(nav, "_comboDocuments").SelectedIndex = 1);
            Assert.True(_host.WaitFor(() => viewer.CurrentDocumentIndex == 1, 10000));
            // The pause lets layout settle before the strip's position is read.
            System.Threading.Thread.Sleep(500);
            Assert.Equal(0, _host.Ui(() => ((Control)strip).Top));

            // Ctrl+wheel on the strip zooms (the Ctrl key itself can't be held under Xvfb).
            int zoom = _host.Ui(() => (int)strip.GetType().GetProperty("ZoomPercent").GetValue(strip));
            // One zoom step in, centred at (100,100). The zoom percentage must grow.
            _host.Ui(() => Invoke(strip, "ZoomDelta", 1, new Point(100, 100)));
            Assert.True(_host.WaitFor(() => (int)strip.GetType().GetProperty("ZoomPercent").GetValue(strip) > zoom, 5000));

            // The button toggles the external viewer. After the second click the form field may be
            // either null or hidden, and both are accepted.
            _host.RaiseClick(_host.Ribbon.extViewer);
            Assert.True(_host.WaitFor(() => Field<Form>(_host.Ribbon, "_externalViewerForm")?.Visible == true, 10000), "ext " + string.Join("|", _host.Messages));
            _host.RaiseClick(_host.Ribbon.extViewer);
            Assert.True(_host.WaitFor(() => Field<Form>(_host.Ribbon, "_externalViewerForm") == null || !Field<Form>(_host.Ribbon, "_externalViewerForm").Visible, 10000));

            // A click must change the label, which shows the button switches a mode. The second
            // click switches it again.
            string before = _host.Ui(() => _host.Ribbon.processImagesRibbon.Label);
            _host.RaiseClick(_host.Ribbon.processImagesRibbon);
            Assert.NotEqual(before, _host.Ui(() => _host.Ribbon.processImagesRibbon.Label));
            _host.RaiseClick(_host.Ribbon.processImagesRibbon);
        }

        [Fact]
        public void Search_finds_pdf_text_and_png_ocr_text_steps_between_matches_and_an_empty_search_clears()
        {
            string dir = TestDocuments.NewFolder();
            ImageViewerControl viewer = ImportIntoNewWorkbook(
                TestDocuments.Pdf(Path.Combine(dir, "two.pdf"), PageOne, PageTwo),
                TestDocuments.Png(Path.Combine(dir, "receipt.png"), "Receipt 1234", "Coffee 3.50"));
            var nav = _host.Ui(() => Field<object>(viewer, "_navigationPanel"));
            var box = _host.Ui(() => Field<TextBox>(nav, "_txtSearch"));
            // Reads the result label on the UI thread. It shows "current / total" matches.
            Func<string> status = () => _host.Ui(() => Field<Label>(nav, "_lblSearchResults").Text);
            Assert.True(_host.WaitFor(() => box.Enabled, 20000));

            _host.Ui(() => box.Text = "4711");
            // "4711" is on both PDF pages, so the first state is match 1 of 2.
            Assert.True(_host.WaitFor(() => status() == "1 / 2", 20000), status());
            // The key handler is called directly with Enter, which steps to the next match on page
            // 2.
            _host.Ui(() => Invoke(nav, "TxtSearch_KeyDown", box, new KeyEventArgs(Keys.Enter)));
            Assert.True(_host.WaitFor(() => status() == "2 / 2" && viewer.CurrentPage == 2, 10000), status());

            // "Coffee" exists only in the PNG's OCR text, so the match moves to document 1. The
            // longer timeout leaves room for OCR.
            _host.Ui(() => box.Text = "Coffee");
            Assert.True(_host.WaitFor(() => status() == "1 / 1" && viewer.CurrentDocumentIndex == 1, 40000), status());

            // An empty search clears the result label.
            _host.Ui(() => box.Text = "");
            Assert.True(_host.WaitFor(() => status() == "", 10000));
        }

        [Fact]
        public void Remove_chosen_document_leaves_the_rest()
        {
            string dir = TestDocuments.NewFolder();
            ImageViewerControl viewer = ImportIntoNewWorkbook(
                TestDocuments.Pdf(Path.Combine(dir, "two.pdf"), PageOne, PageTwo),
                TestDocuments.Png(Path.Combine(dir, "receipt.png"), "Receipt 1234"));
            // Only RemoveDocumentForm is answered. It ticks item 0, the first imported two.pdf,
            // and confirms. Other forms get null, as ChooseFiles returns for forms it does not
            // handle.
            _host.DialogHandler = f =>
            {
                if (!(f is RemoveDocumentForm)) return null;
                Field<CheckedListBox>(f, "_list").SetItemChecked(0, true);
                return DialogResult.OK;
            };
            try { _host.RaiseClick(_host.Ribbon.removeChoose); }
            finally { _host.DialogHandler = null; }
            _host.Ui(() =>
            {
                // The PDF must be gone from both the viewer and the workbook's embedded sources.
                Assert.Equal("receipt.png", viewer.DocumentManager.GetDocument(0).DisplayName);
                Assert.Equal(1, viewer.DocumentManager.Count);
                var embedded = new EmbeddedSourceStore().ListEmbeddedSources(_host.App.ActiveWorkbook);
                Assert.Equal(new[] { "receipt.png" }, embedded.Select(e => e.FileName));
            });
        }

        [Fact]
        public void Remove_pages_without_snips_then_without_error_snips_keeps_highlights_on_their_pages_through_reopen()
        {
            string dir = TestDocuments.NewFolder();
            // Page 1 has no highlight, page 2 gets an Error snip and page 3 gets a Text snip.
            ImageViewerControl viewer = ImportIntoNewWorkbook(TestDocuments.Pdf(Path.Combine(dir, "three.pdf"),
                new[] { "Cover" }, new[] { "Error here" }, new[] { "Text here" }));
            DocumentEntry doc = _host.Ui(() => viewer.DocumentManager.GetDocument(0));
            var error = new HighlightEntry { Page = 2, Rect = new Rectangle(10, 10, 50, 20), Color = SnipColors.Error };
            var text = new HighlightEntry { Page = 3, Rect = new Rectangle(10, 40, 50, 20), Color = SnipColors.Text };
            _host.Ui(() => { doc.Highlights.Add(error); doc.Highlights.Add(text); });

            _host.ClearMessages();
            // Only the cover page lacks a highlight. PageSourceNumbers maps the kept pages to
            // their original numbers, giving [2,3]. The same highlight objects are renumbered in
            // place, from 2→1 and 3→2.
            _host.RaiseClick(_host.Ribbon.removeNoSnips);
            Assert.Contains(_host.Messages, m => m.Contains("1 page(s) removed."));
            _host.Ui(() => Assert.Equal(new[] { 2, 3 }, doc.PageSourceNumbers));
            Assert.Equal(new[] { 1, 2 }, new[] { error.Page, text.Page });

            // Pages without Error-coloured snips are dropped together with their highlights. This
            // leaves source page 2, now page 1, and only the error highlight.
            _host.RaiseClick(_host.Ribbon.removeNoExceptionSnips);
            _host.Ui(() => Assert.Equal(new[] { 2 }, doc.PageSourceNumbers));
            Assert.Equal(new[] { error }, _host.Ui(() => doc.Highlights.ToArray()));
            Assert.Equal(1, error.Page);

            string book = Path.Combine(dir, "book.xlsx");
            // Saving, closing and reopening rebuilds the viewer from the workbook. The one kept
            // page and its highlight on page 1 must survive this.
            _host.Ui(() => { var wb = _host.App.ActiveWorkbook; wb.SaveAs(book); wb.Close(); });
            _host.Ui(() => _host.App.Workbooks.Open(book));
            DocumentEntry reopened = null;
            // The assignment inside the lambda keeps the document once the rebuilt viewer has
            // loaded it.
            Assert.True(_host.WaitFor(() => (reopened = _host.Ribbon.GetOrCreateImageViewer(true)?.DocumentManager?.GetDocument(0)) != null, 30000));
            _host.Ui(() =>
            {
                Assert.Equal(1, reopened.PageCount);
                Assert.Equal(new[] { 1 }, reopened.Highlights.Select(h => h.Page));
            });
        }

        [Fact]
        public void A_page_window_loaded_after_a_middle_page_is_removed_reads_the_kept_pages()
        {
            ImageViewerControl viewer = ImportIntoNewWorkbook(TestDocuments.Pdf(Path.Combine(TestDocuments.NewFolder(), "three.pdf"),
                new[] { "First page" }, new[] { "Middle page" }, new[] { "Third page" }));
            DocumentEntry doc = _host.Ui(() => viewer.DocumentManager.GetDocument(0));
            _host.Ui(() =>
            {
                doc.Highlights.Add(new HighlightEntry { Page = 1, Rect = new Rectangle(10, 10, 50, 20), Color = SnipColors.Text });
                doc.Highlights.Add(new HighlightEntry { Page = 3, Rect = new Rectangle(10, 10, 50, 20), Color = SnipColors.Text });
            });
            // The middle page has no highlight and is removed, which leaves source pages 1 and 3.
            _host.RaiseClick(_host.Ribbon.removeNoSnips);
            // Clearing the cached text of kept page 2 forces the window load below to read it
            // again.
            _host.Ui(() => { Assert.Equal(new[] { 1, 3 }, doc.PageSourceNumbers); doc.SetOcrData(2, null); });
            // After the reload, kept page 2 must read source page 3, "Third page", and not the
            // removed "Middle page".
            Assert.True(_host.Ui(() => viewer.DocumentManager.EnsurePdfPageWindowLoadedAsync(doc, 1, 2)).Wait(30000));
            Assert.Equal("Third page", _host.Ui(() => string.Join(" ", doc.GetOcrData(2).TextElements.Select(e => e.Text))));
        }

        [Fact]
        public void Export_writes_the_chosen_page_to_a_png_that_opens()
        {
            string dir = TestDocuments.NewFolder();
            ImageViewerControl viewer = ImportIntoNewWorkbook(TestDocuments.Pdf(Path.Combine(dir, "two.pdf"), PageOne, PageTwo));
            string target = Path.Combine(dir, "page2.png");
            _host.DialogHandler = f =>
            {
                // The export wizard is set to page 2 with filter index 1. Any other form, the save
                // dialog, is given the target path.
                if (f is ExportWizardForm)
                {
                    Field<RadioButton>(f, "_pageRadio").Checked = true;
                    Field<NumericUpDown>(f, "_pageUpDown").Value = 2;
                    Field<ComboBox>(f, "_filterCombo").SelectedIndex = 1;
                    return DialogResult.OK;
                }
                return ChooseFiles(f, target);
            };
            try { _host.RaiseClick(_host.Ribbon.exportSplit); }
            finally { _host.DialogHandler = null; }
            Assert.True(File.Exists(target), string.Join("|", _host.Messages));
            // Opening the file as an image and checking its width shows that a real rendered page
            // was written.
            using (var image = Image.FromFile(target)) Assert.True(image.Width > 100);
        }

        [Fact]
        public void Documents_come_back_after_save_and_reopen()
        {
            string dir = TestDocuments.NewFolder();
            ImageViewerControl viewer = ImportIntoNewWorkbook(
                TestDocuments.Pdf(Path.Combine(dir, "two.pdf"), PageOne, PageTwo),
                TestDocuments.Png(Path.Combine(dir, "receipt.png"), "Receipt 1234"));
            string book = Path.Combine(dir, "book.xlsx");
            _host.Ui(() => { var wb = _host.App.ActiveWorkbook; wb.SaveAs(book); wb.Close(); });
            // The pattern matches both two.pdf and receipt.png but not book.xlsx. The reopened
            // documents can then only come from the copies embedded in the workbook.
            foreach (string f in Directory.GetFiles(dir, "*.p*")) File.Delete(f);
            _host.Ui(() => _host.App.Workbooks.Open(book));
            Assert.True(_host.WaitFor(() => _host.Ribbon.GetOrCreateImageViewer(true)?.DocumentManager?.Count == 2, 30000));
        }

        [Fact]
        public void Documents_come_back_from_the_pack_folder_when_packs_are_always_used()
        {
            string dir = TestDocuments.NewFolder();
            string pdf = TestDocuments.Pdf(Path.Combine(dir, "two.pdf"), PageOne, PageTwo);
            string pack = Path.Combine(dir, "pack");
            // The user setting is changed only for the import and restored in finally, so the
            // tests that follow see its earlier value.
            var settings = ExcelAddIn1.Properties.Settings.Default;
            bool always = settings.AlwaysUseDocumentPack;
            settings.AlwaysUseDocumentPack = true;
            // The pack folder answers the folder dialog that this setting brings up during import.
            try { ImportIntoNewWorkbook(1, new[] { pdf }, pack); }
            finally { settings.AlwaysUseDocumentPack = always; }
            string book = _host.Ui(() => _host.App.ActiveWorkbook.FullName);
            // The workbook itself is placed in the pack folder, next to a copied .pdf.
            Assert.Equal(pack, Path.GetDirectoryName(book));
            Assert.Contains(Directory.GetFiles(pack, "*", SearchOption.AllDirectories), f => f.EndsWith(".pdf"));
            _host.Ui(() => { _host.App.ActiveWorkbook.Save(); _host.App.ActiveWorkbook.Close(); });
            // The original is deleted, so the reopen can only succeed from the pack copy.
            File.Delete(pdf);
            _host.Ui(() => _host.App.Workbooks.Open(book));
            Assert.True(_host.WaitFor(() => _host.Ribbon.GetOrCreateImageViewer(true)?.DocumentManager?.Count == 1, 30000));
        }

        [Fact]
        public void Document_search_reads_ocr_text_before_embedded_text_wraps_from_the_start_page_and_matches_phrases()
        {
            // Page 2 has both embedded text ("stale 4711") and OCR text. The OCR text wins, so
            // page 2 has no 4711.
            var doc = new DocumentEntry("scan.pdf", "scan.pdf", false, DocumentType.Pdf);
            doc.SetEmbeddedTextData(1, Text("Invoice", "4711"));
            doc.SetEmbeddedTextData(2, Text("stale", "4711"));
            doc.SetOcrData(2, Text("Total", "120.50"));
            doc.SetOcrData(3, Text("Ref", "4711", "due"));

            // Starting at page 2, the search finds page 3 and then wraps to page 1, giving [3,1].
            // Page 2 does not match.
            Assert.Equal(new[] { 3, 1 }, doc.Search("4711", false, 2).Select(r => r.PageIndex));
            // "ref  4711", with two spaces and in lower case, matches "Ref" "4711" across two
            // elements when case is ignored.
            Assert.Equal(new[] { 3 }, doc.Search("ref  4711", false, 1).Select(r => r.PageIndex));
            // With true, the case-sensitive search, "REF" does not match "Ref".
            Assert.Empty(doc.Search("REF 4711", true, 1));
        }

        [Fact]
        public void Embedded_source_larger_than_a_cell_comes_back_byte_for_byte_after_save_and_reopen()
        {
            string dir = TestDocuments.NewFolder();
            string source = Path.Combine(dir, "big.pdf");
            // The fixed seed makes the 150000 random bytes the same on every run. The test name
            // says this is more than one cell holds.
            var bytes = new byte[150000];
            new Random(9).NextBytes(bytes);
            File.WriteAllBytes(source, bytes);
            string book = Path.Combine(dir, "embedded.xlsx");
            string restored = _host.Ui(() =>
            {
                var wb = _host.App.Workbooks.Add();
                new EmbeddedSourceStore().EmbedSources(wb, new[] { source });
                wb.SaveAs(book);
                wb.Close();
                wb = _host.App.Workbooks.Open(book);
                // Writes the embedded copy into "out" and returns its path. The workbook is closed
                // even if this fails.
                try { return new EmbeddedSourceStore().TryMaterializeSourceToDirectory(wb, source, Path.Combine(dir, "out")); }
                finally { wb.Close(); }
            });
            Assert.Equal(bytes, File.ReadAllBytes(restored));
        }

        /// <summary>
        /// Builds OCR data with the words laid out in one row. Word i spans x 10+60i to 60+60i and
        /// y 10 to 30, so word 1 spans x 70–120. Corners run clockwise from the top left.
        /// </summary>
        private static OcrData Text(params string[] words)
        {
            var data = new OcrData { FullText = string.Join(" ", words) };
            for (int i = 0; i < words.Length; i++)
                data.TextElements.Add(new TextElement
                {
                    Text = words[i],
                    Bbox = new BoundingBox { X1 = 10 + 60 * i, Y1 = 10, X2 = 60 + 60 * i, Y2 = 10, X3 = 60 + 60 * i, Y3 = 30, X4 = 10 + 60 * i, Y4 = 30 }
                });
            return data;
        }

        /// <summary>
        /// The expected document count defaults to the number of paths imported.
        /// </summary>
        private ImageViewerControl ImportIntoNewWorkbook(params string[] paths) => ImportIntoNewWorkbook(paths.Length, paths);

        private ImageViewerControl ImportIntoNewWorkbook(int expected, params string[] paths) => ImportIntoNewWorkbook(expected, paths, null);

        private ImageViewerControl ImportIntoNewWorkbook(int expected, string[] paths, string packFolder)
        {
            _host.Ui(() => _host.App.Workbooks.Add());
            // A dialog whose title contains "Folder" gets the pack folder, and any other dialog
            // gets the files.
            _host.DialogHandler = f => ChooseFiles(f, f.Text.Contains("Folder") ? new[] { packFolder } : paths);
            try { _host.RaiseClick(_host.Ribbon.import); }
            finally { _host.DialogHandler = null; }
            ImageViewerControl viewer = null;
            // Polls until the viewer exists and holds the expected count, then returns it to the
            // caller.
            Assert.True(_host.WaitFor(() => (viewer = _host.Ribbon.GetOrCreateImageViewer())?.DocumentManager?.Count == expected, 60000),
                string.Join("|", _host.Messages));
            return viewer;
        }

        /// <summary>Answers Mono's file dialog as if the files had been picked and Open (Save) pressed.</summary>
        internal static DialogResult? ChooseFiles(Form form, params string[] paths)
        {
            // The form's private "owner" field holds the dialog object behind it, and that object
            // decides how to answer. A folder dialog takes paths[0], so an empty array throws
            // here.
            var flags = BindingFlags.Instance | BindingFlags.NonPublic;
            object owner = form.GetType().GetField("owner", flags)?.GetValue(form);
            if (owner is FolderBrowserDialog folder) { folder.SelectedPath = paths[0]; return DialogResult.OK; }
            if (!(owner is FileDialog dialog)) return null;
            // Fills the dialog's file list directly and sets its private flag before OK is
            // returned.
            typeof(FileDialog).GetField("fileNames", flags).SetValue(dialog, paths);
            typeof(FileDialog).GetField("disable_form_closed_event", flags).SetValue(dialog, true);
            return DialogResult.OK;
        }

        /// <summary>
        /// Looks up an instance method of any visibility by name. An overloaded name throws
        /// AmbiguousMatchException, and a missing one throws NullReferenceException. Exceptions
        /// from the target arrive wrapped in TargetInvocationException.
        /// </summary>
        private static object Invoke(object owner, string name, params object[] args) =>
            owner.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(owner, args);

        /// <summary>
        /// Finds only fields declared on the runtime type, since private fields of base classes are
        /// not searched. A missing field throws NullReferenceException.
        /// </summary>
        private static T Field<T>(object owner, string name) =>
            (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(owner);

        /// <summary>A one-paragraph Word document.</summary>
        private static string Docx(string path, string text)
        {
            // Builds the smallest Word package with a main part, body, paragraph, run and text.
            // Disposing the document writes it to disk.
            using (var doc = DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
            {
                var main = doc.AddMainDocumentPart();
                main.Document = new DocumentFormat.OpenXml.Wordprocessing.Document(new DocumentFormat.OpenXml.Wordprocessing.Body(
                    new DocumentFormat.OpenXml.Wordprocessing.Paragraph(new DocumentFormat.OpenXml.Wordprocessing.Run(new DocumentFormat.OpenXml.Wordprocessing.Text(text)))));
            }
            return path;
        }
    }
}
