/*
 * Runs the add-in's Find Sums, multi-document extraction and document sync features end to end
 * through the shared host fixture, and also calls their matching and sum-finding code directly.
 * Most tests load generated PDFs into a new workbook's viewer, click a ribbon button and drive the
 * form that opens. They then check the viewer's highlights, the host's message list and the cells
 * written to the active sheet. Private fields and methods of the forms are reached by name through
 * Field and Call, and Descendants finds buttons and lists inside a form. Any test that sets
 * _host.DialogHandler resets it to null in a finally block, so the next test starts with no
 * handler.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ExcelAddIn1;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace CysaFen.AddIn.Tests
{
    /// <summary>
    /// xUnit runs the tests of one collection one at a time. These tests share the host's
    /// DialogHandler, its message list and the open forms, so they must not overlap.
    /// </summary>
    [Collection("AddIn")]
    public class FindSumsDocSyncTests
    {
        private readonly AddInFixture _host;
        public FindSumsDocSyncTests(AddInFixture host) { _host = host; }

        [Fact]
        public void Find_sums_on_a_picked_document_keeps_a_refused_page_open_highlights_the_sum_and_writes_the_sums_sheet()
        {
            // The PDF has one page whose last line, 350.50, is the sum of the two amounts above
            // it. That single page makes "9" an invalid page number further down.
            string pdf = TestDocuments.Pdf(Path.Combine(TestDocuments.NewFolder(), "sums.pdf"), new[] { "Costs", "100.00", "250.50", "350.50" });
            _host.ClearMessages();
            // Only a workbook and its viewer are prepared here; the PDF is picked later through
            // the file dialog that the Find Sums click opens.
            var (book, viewer) = _host.Ui(() =>
            {
                Excel.Workbook wb = _host.App.Workbooks.Add();
                ImageViewerControl v = _host.Ribbon.GetOrCreateImageViewer(createIfMissing: true);
                Globals.ThisAddIn.EnsureViewerStateForWorkbook(wb, v);
                return (wb, v);
            });
            // The file dialog is answered with the PDF; the options form is left open for the test to fill.
            _host.DialogHandler = form => form is FindSumsScopeForm ? DialogResult.None : ViewerTests.ChooseFiles(form, pdf);
            try
            {
                _host.RaiseClick(_host.Ribbon.findSums);
                FindSumsScopeForm scope = null;
                // The assignment inside the predicate keeps the found form for the steps below.
                // The failure text joins the collected messages so a timeout shows what the add-in
                // reported.
                Assert.True(_host.WaitFor(() => (scope = Application.OpenForms.OfType<FindSumsScopeForm>().FirstOrDefault(f => f.Modal && f.Visible)) != null, 30000), string.Join("|", _host.Messages));
                // Under Mono too, the buttons lie within the dialog, where they can be clicked.
                Assert.True(_host.Ui(() => Descendants(scope).OfType<Button>().All(b => scope.ClientRectangle.Contains(scope.RectangleToClient(b.RectangleToScreen(b.ClientRectangle))))));
                // Asks for page 9 of a one-page document; Find leaves the form open because the
                // input is refused.
                _host.Ui(() => { Field<RadioButton>(scope, "_pageRangeRadio").Checked = true; Field<TextBox>(scope, "_pageRangeTextBox").Text = "9"; Find(scope); });
                // The refusal comes back as a message naming the valid range 1-1, not as an
                // exception.
                Assert.Contains("Find Sums Options: Page 9 is outside the document range 1-1.", _host.Messages);
                Assert.True(_host.Ui(() => scope.Visible));
                // Switching to all pages makes the input valid, so this Find closes the options
                // form and the search runs.
                _host.Ui(() => { Field<RadioButton>(scope, "_allPagesRadio").Checked = true; Find(scope); });
                Assert.True(_host.WaitFor(() => ResultsForm() != null, 30000), string.Join("|", _host.Messages));
            }
            finally { _host.DialogHandler = null; }

            DocumentEntry doc = _host.Ui(() => viewer.DocumentManager.GetDocument(0));
            _host.Ui(() =>
            {
                // After the search, the ribbon button shows its normal label again.
                Assert.Equal("Find Sums", _host.Ribbon.findSums.Label);
                Assert.Equal(2, doc.Highlights.Count(h => h.IsSearchHighlight && h.Page == 1));
                Form results = ResultsForm();
                ListView list = Descendants(results).OfType<ListView>().Single();
                // Columns are document name, page, sum and terms. Trailing zeros are dropped
                // (350.50 becomes 350.5), and the terms are listed in the order 250.5 + 100.
                Assert.Equal(new[] { "sums.pdf", "1", "350.5", "250.5 + 100" }, list.Items[0].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(i => i.Text));
                // Writing to Excel makes a new sheet named ALL SUMS and activates it, which is why
                // ActiveSheet is read next.
                Descendants(results).OfType<Button>().Single(b => b.Text == "Write to Excel").PerformClick();
                results.Close();
                var sheet = (Excel.Worksheet)book.ActiveSheet;
                // Row 1 holds headers and row 2 the one sum. C2 is stored as the number 350.5, and
                // D2 as the formula "=250.5 + 100" so the cell computes the same total.
                Assert.Equal(new object[] { "ALL SUMS", "Document", "sums.pdf", 350.5, "=250.5 + 100" },
                    new object[] { sheet.Name, sheet.Range["A1"].Value2, sheet.Range["A2"].Value2, sheet.Range["C2"].Value2, sheet.Range["D2"].Formula });
            });
        }

        [Fact]
        public void Find_sums_on_a_document_without_sums_shows_the_no_results_message()
        {
            var (book, viewer) = Load(TestDocuments.Pdf(Path.Combine(TestDocuments.NewFolder(), "plain.pdf"), new[] { "Dear customer", "Thank you" }));
            // The handler presses Find on the options form and returns that form's DialogResult;
            // any other form gets null.
            _host.DialogHandler = form => form is FindSumsScopeForm ? Find(form) : (DialogResult?)null;
            // The run is over once the label is restored and at least two messages have arrived;
            // the no-results notice is expected to be the last one.
            try { _host.RaiseClick(_host.Ribbon.findSums); Assert.True(_host.WaitFor(() => _host.Ribbon.findSums.Label == "Find Sums" && _host.Messages.Count > 1, 30000)); }
            finally { _host.DialogHandler = null; }
            Assert.Equal("Sums: No sums were detected on the selected page(s).", _host.Messages.Last());
        }

        [Fact]
        public void Multi_doc_extract_reads_a_text_and_a_sum_region_drawn_on_one_document_from_every_document_per_page_into_sheet_rows()
        {
            string dir = TestDocuments.NewFolder();
            // a.pdf has two pages and b.pdf has one, giving three pages in all. With the
            // repeat-per-page option, that makes three result rows.
            var (book, viewer) = Load(
                TestDocuments.Pdf(Path.Combine(dir, "a.pdf"), new[] { "Invoice 111", "10 20" }, new[] { "Invoice 222", "15 27" }),
                TestDocuments.Pdf(Path.Combine(dir, "b.pdf"), new[] { "Invoice 333", "1 2" }));
            _host.RaiseClick(_host.Ribbon.multiDocExtract);
            MultiDocExtractForm form = _host.Ui(() => Application.OpenForms.OfType<MultiDocExtractForm>().Single());
            try
            {
                // Regions can only be drawn once the form has rendered the current page into
                // _currentBitmap.
                Assert.True(_host.WaitFor(() => Field<Bitmap>(form, "_currentBitmap") != null, 15000));
                _host.Ui(() =>
                {
                    // The rectangles are given in PDF points on a 612x792 page and scaled to
                    // bitmap pixels. On a 1224-pixel-wide bitmap, for example, x = 60pt becomes
                    // 120 px and width 240pt becomes 480 px.
                    Size page = Field<Bitmap>(form, "_currentBitmap").Size;
                    // The first line of the page: 14pt text 58pt from the top, from 72pt to the right.
                    Call(form, "AddRegionFromImageRect", new RectangleF(page.Width * 60f / 612, page.Height * 50f / 792, page.Width * 240f / 612, page.Height * 22f / 792));
                    // Regions added after this button is clicked are sum regions. The second
                    // rectangle, 24pt lower, covers "10 20", which is extracted as "= 10 + 20".
                    Field<Button>(form, "_sumCutModeButton").PerformClick();
                    Call(form, "AddRegionFromImageRect", new RectangleF(page.Width * 60f / 612, page.Height * 76f / 792, page.Width * 240f / 612, page.Height * 22f / 792));
                    // Repeat-page applies each region to the same page position on every page of
                    // every document.
                    Field<RadioButton>(form, "_repeatPageRadio").Checked = true;
                    Field<Button>(form, "_extractButton").PerformClick();
                });
                // The extraction has finished once the extract button is enabled again and
                // _results holds at least one entry.
                Assert.True(_host.WaitFor(() => Field<Button>(form, "_extractButton").Enabled && Field<System.Collections.IList>(form, "_results").Count > 0, 30000));
                // A region deleted after the extraction leaves the extracted columns as they were.
                _host.DialogHandler = f => f.Text == "Delete Extractions" ? DialogResult.Yes : (DialogResult?)null;
                // Only the first item, the text region, is selected before Remove, so just that
                // region is deleted. The "Delete Extractions" confirmation is answered Yes by the
                // handler.
                try { _host.Ui(() => { foreach (ListViewItem item in Field<ListView>(form, "_regionList").Items) item.Selected = item.Index == 0; Field<Button>(form, "_removeRegionButton").PerformClick(); }); }
                finally { _host.DialogHandler = null; }
                Assert.Equal(1, _host.Ui(() => Field<System.Collections.IList>(form, "_regions").Count));
                _host.Ui(() =>
                {
                    var sheet = (Excel.Worksheet)book.ActiveSheet;
                    // The selected cell is the top-left corner of the export, so the header lands
                    // in row 2 starting at column B.
                    sheet.Range["B2"].Select();
                    Field<Button>(form, "_exportButton").PerformClick();
                    // Reads B2:E6 row by row, four formulas per row. Row 6 is empty, so the string
                    // ends in four empty entries ("||||"). Both extraction columns stay filled
                    // even though their first region was deleted.
                    Assert.Equal("Document|Page|Extraction 1|Extraction 2|a.pdf|1|Invoice 111|= 10 + 20|a.pdf|2|Invoice 222|= 15 + 27|b.pdf|1|Invoice 333|= 1 + 2||||",
                        string.Join("|", Enumerable.Range(2, 5).SelectMany(r => Enumerable.Range(2, 4).Select(c => ((Excel.Range)sheet.Cells[r, c]).Formula))));
                });
            }
            finally { _host.Ui(() => form.Close()); }
        }

        [Fact]
        public void Multi_doc_extract_keeps_a_region_on_a_page_the_selected_document_lacks_when_an_overlay_moves()
        {
            string dir = TestDocuments.NewFolder();
            // a.pdf has pages 1 and 2, while b.pdf has only page 1.
            Load(TestDocuments.Pdf(Path.Combine(dir, "a.pdf"), new[] { "Invoice 111" }, new[] { "Total 5" }),
                TestDocuments.Pdf(Path.Combine(dir, "b.pdf"), new[] { "Invoice 333" }));
            _host.RaiseClick(_host.Ribbon.multiDocExtract);
            MultiDocExtractForm form = _host.Ui(() => Application.OpenForms.OfType<MultiDocExtractForm>().Single());
            try
            {
                Assert.True(_host.WaitFor(() => Field<Bitmap>(form, "_currentBitmap") != null, 15000));
                // Two regions, the first set on page 1 and the second on page 2 of a.pdf; b.pdf has no page 2.
                _host.Ui(() =>
                {
                    foreach (int page in new[] { 1, 2 })
                    {
                        // Both regions get the same rectangle in image pixels; only their Page
                        // values differ.
                        Call(form, "AddRegionFromImageRect", new RectangleF(50, 50, 300, 60));
                        Field<List<MultiDocExtractRegion>>(form, "_regions").Last().Page = page;
                    }
                });
                // Shows b.pdf, the document that cannot show page 2.
                _host.Ui(() => Field<ComboBox>(form, "_documentCombo").SelectedIndex = 1);
                _host.Ui(() =>
                {
                    DocumentEntry b = Field<List<DocumentEntry>>(form, "_documents")[1];
                    // Moves the overlay highlight drawn for a region on b.pdf. The refresh then
                    // makes the viewer report the new geometry back to the form.
                    b.Highlights.Single(h => h.SnipEndpoint == "multidoc_extract_region_overlay:0").Rect = new Rectangle(60, 60, 300, 60);
                    Field<ImageViewerControl>(form, "_embeddedViewer").RequestHighlightGeometryRefresh();
                    // Even after the move and refresh, the region set on page 2 still records page
                    // 2 rather than being changed to a page b.pdf has.
                    Assert.Equal(new[] { 1, 2 }, Field<List<MultiDocExtractRegion>>(form, "_regions").Select(r => r.Page));
                });
            }
            finally { _host.Ui(() => form.Close()); }
        }

        /// <summary>
        /// Reads a private instance field declared on the object's runtime type; private fields of
        /// base classes are not found this way. A wrong name makes GetField return null, which
        /// fails with a NullReferenceException, and a wrong T fails the cast.
        /// </summary>
        private static T Field<T>(object owner, string name) =>
            (T)owner.GetType().GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(owner);

        /// <summary>
        /// Invokes a private instance method by name, so an overloaded name throws
        /// AmbiguousMatchException. Exceptions thrown inside the method arrive wrapped in
        /// TargetInvocationException.
        /// </summary>
        private static object Call(object owner, string name, params object[] args) =>
            owner.GetType().GetMethod(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(owner, args);

        [Fact]
        public void Doc_sync_fills_the_rows_of_a_sample_range_from_the_loaded_documents()
        {
            string dir = TestDocuments.NewFolder();
            var (book, viewer) = Load(
                TestDocuments.Pdf(Path.Combine(dir, "a.pdf"), new[] { "Invoice 4711", "Total 120.50" }),
                TestDocuments.Pdf(Path.Combine(dir, "b.pdf"), new[] { "Invoice 4712", "Total 99.00" }));
            _host.Ui(() =>
            {
                // Turning off the docked setting makes the docSync click open the floating
                // DocSyncForm, which the next line looks for.
                ExcelAddIn1.Properties.Settings.Default.DocSyncOpenDocked = false;
                var sheet = (Excel.Worksheet)book.ActiveSheet;
                // The header row names the columns, and rows 2 and 3 are the sample values. B3 is
                // left empty, and A1:B3 is selected as the range to sync.
                sheet.Range["A1"].Value2 = "Invoice"; sheet.Range["B1"].Value2 = "Total";
                sheet.Range["A2"].Value2 = "4711"; sheet.Range["B2"].Value2 = "120.50";
                sheet.Range["A3"].Value2 = "4712";
                sheet.Range["A1:B3"].Select();
            });
            _host.RaiseClick(_host.Ribbon.docSync);
            DocSyncForm form = _host.Ui(() => Application.OpenForms.OfType<DocSyncForm>().Single());
            try
            {
                // Two clicks on Next move the form on to the step where the mapping rows and the
                // Match button are used.
                _host.Ui(() => { Field<Button>(form, "_nextButton").PerformClick(); Field<Button>(form, "_nextButton").PerformClick(); });
                _host.Ui(() =>
                {
                    // The first mapping row writes its match into column C, which is where C2 and
                    // C3 are checked below.
                    var rows = Field<System.Collections.IList>(form, "_mappingRows");
                    ((ComboBox)rows[0].GetType().GetProperty("OutputCombo").GetValue(rows[0])).Text = "C";
                });
                // The floating form's candidate picker is modeless and pumps messages until it closes.
                _host.Window.BeginInvoke(new Action(() => Field<Button>(form, "_matchButton").PerformClick()));
                var picks = new List<string>();
                // Each round waits until either a picker is open or the Match button is enabled
                // again. The loop stops when no picker is open, and the limit of four picks stops
                // a picker that keeps reappearing.
                while (_host.WaitFor(() => Picker() != null || Field<Button>(form, "_matchButton").Enabled, 30000) && _host.Ui(() => Picker()) is Form picker && picks.Count < 4)
                    _host.Ui(() =>
                    {
                        // Records the picker's candidate names as one comma-joined entry, then
                        // confirms the first candidate.
                        ListView list = Descendants(picker).OfType<ListView>().Single();
                        picks.Add(string.Join(",", list.Items.Cast<ListViewItem>().Select(i => i.Text)));
                        list.Items[0].Selected = true;
                        Call(picker, "ConfirmSelection");
                    });
                // Exactly three pickers are expected, with these candidate lists, in this order.
                Assert.Equal(new[] { "a.pdf,b.pdf", "a.pdf,a.pdf", "b.pdf,b.pdf" }, picks);
                _host.Ui(() =>
                {
                    var sheet = (Excel.Worksheet)book.ActiveSheet;
                    // The matched invoice numbers are written as numbers (doubles), not as text.
                    Assert.Equal(new object[] { 4711d, 4712d }, new[] { sheet.Range["C2"].Value2, sheet.Range["C3"].Value2 });
                    // The match for row 3 comes from b.pdf and is linked to C3 through a highlight
                    // on page 1.
                    Assert.Contains(viewer.DocumentManager.GetDocument(1).Highlights, h => h.CellAddress == "C3" && h.Page == 1);

                    // A preset keeps the options and mappings; loading it puts them back.
                    var presets = Field<ComboBox>(form, "_presetCombo");
                    var fuzzy = Field<CheckBox>(form, "_fuzzyMatchCheckBox");
                    // The option is flipped after the preset is saved, so restoring it proves that
                    // applying the preset restored it.
                    bool saved = fuzzy.Checked;
                    presets.Text = "j11 test preset";
                    Call(form, "SaveCurrentAsPreset");
                    fuzzy.Checked = !saved;
                    presets.SelectedItem = "j11 test preset";
                    Call(form, "ApplySelectedPreset");
                    Assert.Equal(saved, fuzzy.Checked);
                    // Deleting the preset removes it from the combo box, so no test preset is left
                    // behind.
                    Call(form, "DeleteSelectedPreset");
                    Assert.DoesNotContain("j11 test preset", presets.Items.Cast<object>());
                });
            }
            finally { _host.Ui(() => form.Close()); }
        }

        [Fact]
        public void Doc_sync_opens_in_the_docked_pane_and_its_dock_button_moves_it_to_the_floating_form()
        {
            Load(TestDocuments.Pdf(Path.Combine(TestDocuments.NewFolder(), "a.pdf"), new[] { "Invoice 4711" }));
            // With the docked setting on, the docSync click shows the form inside the ribbon's
            // task pane.
            _host.Ui(() => ExcelAddIn1.Properties.Settings.Default.DocSyncOpenDocked = true);
            _host.RaiseClick(_host.Ribbon.docSync);
            _host.Ui(() =>
            {
                var pane = Field<Microsoft.Office.Tools.CustomTaskPane>(_host.Ribbon, "_docSyncPane");
                Assert.True(pane.Visible);
                DocSyncForm inner = Descendants(pane.Control).OfType<DocSyncForm>().Single();
                // Inside the pane, the form is hosted as a child control, not as a top-level
                // window.
                Assert.False(inner.TopLevel);
                // The dock button closes the pane, clearing the ribbon's field, and opens a
                // top-level form instead. It also saves the docked setting as false.
                Field<Button>(inner, "_dockButton").PerformClick();
                Assert.Null(Field<object>(_host.Ribbon, "_docSyncPane"));
                DocSyncForm floating = Application.OpenForms.OfType<DocSyncForm>().Single(f => f.TopLevel && f.Visible);
                Assert.False(ExcelAddIn1.Properties.Settings.Default.DocSyncOpenDocked);
                floating.Close();
            });
        }

        [Fact]
        public void Doc_sync_scores_exact_partial_fuzzy_and_numeric_matches_by_their_strength()
        {
            // Creates the form without running its constructor, so no controls or window exist.
            // The scoring methods are called on this bare instance.
            var form = System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(DocSyncForm));
            Type nested(string name) => typeof(DocSyncForm).GetNestedType(name, System.Reflection.BindingFlags.NonPublic);
            // Passing true lets Activator use the nested options type's non-public constructor.
            // Fuzzy and partial matching are enabled, with a numeric tolerance of 0.05.
            object options = Activator.CreateInstance(nested("MatchingOptions"), true);
            foreach (var (name, value) in new (string, object)[] { ("UseFuzzyMatching", true), ("AllowPartialMatches", true), ("NumericToleranceFraction", 0.05) })
                options.GetType().GetProperty(name).SetValue(options, value);
            double Score(string method, string element, string value)
            {
                object row = nested("RowValue").GetMethod("Create").Invoke(null, new object[] { value });
                object score = Call(form, method, element, row, options);
                // Rounds to three places so the exact equality checks below hold.
                return Math.Round((double)score.GetType().GetProperty("Score").GetValue(score), 3);
            }

            // The cell text "acme gmbh" is found inside the element text without regard to case,
            // which scores a full 1.0.
            Assert.Equal(1.0, Score("ScoreTextMatch", "ACME GmbH, Berlin", "acme gmbh"));
            Assert.Equal(0.867, Score("ScoreTextMatch", "acme corp", "acme trading corp"));
            Assert.Equal(0.771, Score("ScoreTextMatch", "invoise", "invoice"));
            Assert.Equal(0.0, Score("ScoreTextMatch", "delivery", "invoice"));
            Assert.Equal(1.0, Score("ScoreNumericMatch", "Total 120.50", "120.50"));
            // 5% of 120 is 6. The difference of 4 for 124 is inside that tolerance and gets a
            // partial score, while the difference of 10 for 130 is outside it and scores 0.
            Assert.Equal(0.733, Score("ScoreNumericMatch", "124", "120"));
            Assert.Equal(0.0, Score("ScoreNumericMatch", "130", "120"));
        }

        [Fact]
        public void Sum_search_adds_the_numbers_above_a_total_in_its_column_reads_a_misread_currency_five_and_keeps_to_the_filters()
        {
            var doc = new DocumentEntry("a.pdf", "a.pdf", false, DocumentType.Pdf);
            // Page 1 holds 100.00, 250.50 and 5350.50 at x = 300, plus 999.00 at x = 500 in
            // another column. On page 2, 10 + 20 is not 31.
            doc.SetOcrData(1, Ocr(("100.00", 300), ("250.50", 300), ("5350.50", 300), ("999.00", 500)));
            doc.SetOcrData(2, Ocr(("10", 300), ("20", 300), ("31", 300)));
            var finder = new FindSums();

            // 5350.50 is read as 350.50, which equals 250.50 + 100.00. The 999.00 in the other
            // column is not used.
            SumResult sum = Assert.Single(finder.FindAllSums(doc, new FindSumsOptions { PageFilter = new HashSet<int> { 1 } }));
            Assert.Equal("1: 350.5 = 250.5 + 100", sum.Page + ": " + sum.SumValue + " = " + string.Join(" + ", sum.TermValues));
            // The total is the third line (i = 2): its top is -10 + 15 * 2 = 20, and its box is 40
            // wide and 10 high at x = 300.
            Assert.Equal(new Rectangle(300, 20, 40, 10), sum.SumRect);
            Assert.Empty(finder.FindAllSums(doc, new FindSumsOptions { PageFilter = new HashSet<int> { 2 } }));
            // No sum is reported for a target of 352, but a target of 350.6 (0.1 from 350.5) still
            // matches.
            Assert.Empty(finder.FindAllSums(doc, new FindSumsOptions { TargetValue = 352 }));
            Assert.Single(finder.FindAllSums(doc, new FindSumsOptions { TargetValue = 350.6 }));
        }

        /// <summary>One OCR page: each number a 40x10 box at the given x, one line (15 units) below the other.</summary>
        private static OcrData Ocr(params (string Text, float X)[] lines) => new OcrData
        {
            TextElements = lines.Select((l, i) => new TextElement
            {
                Text = l.Text,
                Bbox = new BoundingBox { X1 = l.X, Y1 = -10 + 15 * i, X2 = l.X + 40, Y2 = -10 + 15 * i, X3 = l.X + 40, Y3 = 15 * i, X4 = l.X, Y4 = 15 * i }
            }).ToList()
        };

        /// <summary>Presses the options form's Find button, which closes the form once its input is valid.</summary>
        private static DialogResult Find(Form form)
        {
            // Presses the single button captioned Find and returns the form's DialogResult. That
            // value becomes the DialogHandler's answer, and it is None while the form refuses its
            // input.
            Descendants(form).OfType<Button>().Single(b => b.Text == "Find").PerformClick();
            return form.DialogResult;
        }

        /// <summary>
        /// The picker is found by its type name rather than by type.
        /// </summary>
        private static Form Picker() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "CandidateSelectionForm" && f.Visible);

        /// <summary>
        /// The results window shares its title with the options form, so FindSumsScopeForm is
        /// excluded by type.
        /// </summary>
        private static Form ResultsForm() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Find Sums" && !(f is FindSumsScopeForm) && f.Visible);

        /// <summary>
        /// Walks the tree depth first: each child is followed by its own descendants. The root
        /// itself is not included.
        /// </summary>
        private static IEnumerable<Control> Descendants(Control root) =>
            root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));

        /// <summary>Loads the documents into a new workbook's viewer as the import does once its file dialog has closed.</summary>
        private (Excel.Workbook, ImageViewerControl) Load(params string[] paths)
        {
            // Clearing messages first means only messages from this test are seen afterwards.
            _host.ClearMessages();
            var loaded = _host.Ui(() =>
            {
                Excel.Workbook book = _host.App.Workbooks.Add();
                ImageViewerControl viewer = _host.Ribbon.GetOrCreateImageViewer(createIfMissing: true);
                Globals.ThisAddIn.EnsureViewerStateForWorkbook(book, viewer);
                // The sources are embedded into the workbook first, and then loaded from the paths
                // resolved from that embedded metadata.
                var store = new EmbeddedSourceStore();
                store.EmbedSources(book, paths);
                viewer.LoadDocuments(store.ResolveLoadPathsFromEmbeddedMetadata(book, paths));
                return (book, viewer);
            });
            DocumentManager manager = loaded.viewer.DocumentManager;
            // Waits until every path has a document that has OCR data and has finished
            // initialising, so the tests never see a half-loaded document.
            Assert.True(_host.WaitFor(() => manager.Count == paths.Length && Enumerable.Range(0, manager.Count)
                .All(i => manager.GetDocument(i).PageOcrData.Count > 0 && !manager.IsDocumentInitializationInProgress(manager.GetDocument(i).OriginalPath)), 30000));
            return loaded;
        }
    }
}
