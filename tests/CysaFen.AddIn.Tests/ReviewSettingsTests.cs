/*
 * Drives the add-in hosted by the shared AddInFixture the way a user would: through ribbon clicks,
 * the Excel cell menu and private fields and methods reached by reflection. The tests cover
 * evidence review status and comments, the review pane, settings, the Learn form, the licence
 * prompt and the update check. Modal dialogs are answered by setting _host.DialogHandler, which
 * returns a DialogResult for a form it handles or null to let that form close as usual. Settings a
 * test changes are put back in finally blocks. Workbooks with linked snips come from
 * NewBookWithSnips, and Excel objects are only touched inside _host.Ui.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ExcelAddIn1;
using Microsoft.Office.Core;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace CysaFen.AddIn.Tests
{
    /// <summary>
    /// xUnit runs tests in the same collection one at a time, so these tests never overlap with
    /// each other or with other "AddIn" tests that use the same Excel host.
    /// </summary>
    [Collection("AddIn")]
    public class ReviewSettingsTests
    {
        private readonly AddInFixture _host;
        public ReviewSettingsTests(AddInFixture host) { _host = host; }

        /// <summary>
        /// The pane's row count follows the active workbook, and it keeps doing so after the pane
        /// moves to a floating form and back.
        /// </summary>
        [Fact]
        public void Evidence_review_pane_lists_snips_docked_and_floating_and_follows_workbook_switches()
        {
            // Created first so that book, added last, is the active workbook when the pane opens
            // and shows its two snips.
            Excel.Workbook other = NewBookWithSnips(1, null);
            Excel.Workbook book = NewBookWithSnips(2, null);
            _host.RaiseClick(_host.Ribbon.evidenceReviewButton);
            EvidenceReviewTaskPaneControl pane = _host.Ui(() => Field<EvidenceReviewTaskPaneControl>(_host.Ribbon, "_evidenceReviewPaneControl"));
            // Polls for up to 5000 ms instead of asserting at once, giving the pane time to fill
            // its grid.
            Assert.True(_host.WaitFor(() => Grid(pane).Rows.Count == 2, 5000));

            // Switching to the one-snip workbook must shrink the grid to one row.
            _host.Ui(() => ((Excel._Workbook)other).Activate());
            Assert.True(_host.WaitFor(() => Grid(pane).Rows.Count == 1, 5000));

            // The dock-mode item toggles between the docked custom task pane and a floating form.
            _host.Ui(() => Field<ToolStripMenuItem>(pane, "_dockModeMenuItem").PerformClick());
            Form floating = _host.Ui(() => Field<Form>(_host.Ribbon, "_evidenceReviewFloatingForm"));
            // The field is read again after the switch so the checks use whichever control the
            // ribbon holds now.
            pane = _host.Ui(() => Field<EvidenceReviewTaskPaneControl>(_host.Ribbon, "_evidenceReviewPaneControl"));
            Assert.True(_host.Ui(() => floating != null && floating.Visible && pane.FindForm() == floating));
            _host.Ui(() => ((Excel._Workbook)book).Activate());
            Assert.True(_host.WaitFor(() => Grid(pane).Rows.Count == 2, 5000));
            _host.Ui(() => Field<ToolStripMenuItem>(pane, "_dockModeMenuItem").PerformClick());
            // After toggling back, a floating form that was disposed passes as well as one that
            // was only hidden.
            Assert.True(_host.Ui(() => floating.IsDisposed || !floating.Visible));
            Assert.True(_host.Ui(() => Field<Microsoft.Office.Tools.CustomTaskPane>(_host.Ribbon, "_evidenceReviewPane").Visible));
        }

        /// <summary>
        /// Both snips carry task T1, and a matching task is stored so that signing off has
        /// something to complete.
        /// </summary>
        [Fact]
        public void Evidence_review_pane_actions_sign_off_and_export()
        {
            Excel.Workbook book = NewBookWithSnips(2, "T1");
            _host.Ui(() => WorkProgramStore.Save(book, new AuditTask { TaskId = "T1", Title = "Cash" }));
            _host.RaiseClick(_host.Ribbon.evidenceReviewButton);
            EvidenceReviewTaskPaneControl pane = _host.Ui(() => Field<EvidenceReviewTaskPaneControl>(_host.Ribbon, "_evidenceReviewPaneControl"));
            Assert.True(_host.WaitFor(() => Grid(pane).Rows.Count == 2, 5000));
            // Each grid row's Tag holds its EvidenceReviewItem, which gives the snip id for later
            // lookups.
            string snip = _host.Ui(() => ((EvidenceReviewItem)Grid(pane).Rows[0].Tag).SnipId);

            SelectRow(pane, 0);
            _host.Ui(() => Field<Button>(pane, "_readyButton").PerformClick());
            Assert.Equal("Ready for sign-off", _host.Ui(() => Grid(pane).Rows[0].Cells["Status"].Value as string));
            // The handler is set before the click because the reason dialog opens modally inside
            // the click. A blank reason is refused with a status message.
            Answer("Decline cut", form => TextOf(form, " "));
            _host.Ui(() => Field<Button>(pane, "_declineButton").PerformClick());
            Assert.Contains("a reason is required", _host.Ui(() => Field<Label>(pane, "_statusLabel").Text));
            Answer("Decline cut", form => TextOf(form, "Amount differs"));
            _host.Ui(() => Field<Button>(pane, "_declineButton").PerformClick());
            // Only a non-blank reason declines the row. The reason then also shows up among the
            // snip's review comments.
            Assert.Equal("Declined", _host.Ui(() => Grid(pane).Rows[0].Cells["Status"].Value as string));
            Assert.Contains(Comments(book, snip), c => c.Body.Contains("Amount differs"));

            // Both selected rows belong to T1, so the sign-off counts one task.
            _host.Ui(() => { Grid(pane).SelectAll(); MenuItem(pane, "Sign off task").PerformClick(); });
            Assert.Contains("Signed off 1 task(s)", _host.Ui(() => Field<Label>(pane, "_statusLabel").Text));
            Assert.True(_host.Ui(() => WorkProgramStore.TryGetTask(book, "T1", out AuditTask t) && t.Status == AuditTaskStatus.SignedOff));
            // Signing off the task also marks every evidence item in the workbook as reviewed.
            Assert.All(_host.Ui(() => EvidenceReviewItem.BuildForWorkbook(book)), i => Assert.True(i.IsReviewed));

            string csv = Path.Combine(TestDocuments.NewFolder(), "review.csv");
            // The Save dialog is answered by typing the CSV path into its file-name box and
            // pressing Save.
            Answer("Export Evidence Review", form => SaveAs(form, csv));
            _host.Ui(() => MenuItem(pane, "Export CSV…").PerformClick());
            Assert.True(_host.WaitFor(() => File.Exists(csv), 5000));
            string[] lines = File.ReadAllLines(csv);
            // Three lines are expected, two of them for the two snips.
            Assert.Equal(3, lines.Length);
            // The declined snip is exported as Accepted after the sign-off, and its row still
            // carries the decline reason.
            Assert.Contains(lines, l => l.StartsWith(snip + ",Accepted,") && l.Contains("Amount differs"));
        }

        /// <summary>
        /// The same review actions as the pane's, run from the Excel cell menu on the selected
        /// linked cell.
        /// </summary>
        [Fact]
        public void Cell_menu_review_commands_set_status_comments_and_refuse_an_empty_reason()
        {
            Excel.Workbook book = NewBookWithSnips(1, null);
            _host.Ui(() => ((Excel.Worksheet)book.Worksheets[1]).Range["B1"].Select());
            // Single() asserts that the workbook holds exactly one link.
            string snip = _host.Ui(() => CysaFenCellLinkService.Instance.GetLinksForWorkbook(CysaFenCellLinkService.GetWorkbookKey(book)).Single().SnipId);

            Click("CysaFen.Review.Ready");
            Assert.Equal("ReadyForSignOff", Status(book, snip));
            Click("CysaFen.Review.Status");
            Assert.Contains(_host.Messages, m => m.Contains("Review status: Ready for sign-off"));

            // An empty reason leaves the status unchanged, as the next assertion checks.
            Answer("Decline cut", form => TextOf(form, ""));
            Click("CysaFen.Review.Decline");
            Assert.Equal("ReadyForSignOff", Status(book, snip));
            Answer("Decline cut", form => TextOf(form, "Wrong page"));
            Click("CysaFen.Review.Decline");
            Assert.Equal("Declined", Status(book, snip));

            Answer("Add review comment", form => TextOf(form, "Checked again"));
            Click("CysaFen.Review.Comment");
            Click("CysaFen.Review.Accept");
            Assert.Equal("Accepted", Status(book, snip));
            _host.ClearMessages();
            Click("CysaFen.Review.ViewComments");
            Assert.Contains(_host.Messages, m => m.StartsWith("Review comments"));
            // The history keeps its order. Each status change adds a comment, and the decline
            // comment includes its reason. The explicit comment appears as typed, and the refused
            // decline added nothing.
            Assert.Equal(new[] { "Ready for sign-off", "Declined — Wrong page", "Checked again", "Accepted" }, Comments(book, snip).Select(c => c.Body).ToArray());

            Click("CysaFen.Review.Clear");
            Assert.Equal("Open", Status(book, snip));

            // D9 holds no link, so the Accept command only reports a message.
            _host.Ui(() => ((Excel.Worksheet)book.Worksheets[1]).Range["D9"].Select());
            _host.ClearMessages();
            Click("CysaFen.Review.Accept");
            Assert.Contains(_host.Messages, m => m.Contains("The selected cell is not linked to a CysaFen cut."));
        }

        /// <summary>
        /// The same rules are called directly on the link service, without the UI.
        /// </summary>
        [Fact]
        public void Review_status_rules_normalize_require_a_comment_to_decline_and_sync_the_task_sign_off()
        {
            Excel.Workbook book = NewBookWithSnips(1, "T9");
            _host.Ui(() => WorkProgramStore.Save(book, new AuditTask { TaskId = "T9", Title = "Sales" }));
            string snip = _host.Ui(() => CysaFenCellLinkService.Instance.GetLinksForWorkbook(CysaFenCellLinkService.GetWorkbookKey(book)).Single().SnipId);
            var links = CysaFenCellLinkService.Instance;

            // Normalize maps display text to the status code and turns unknown text into Open.
            Assert.Equal(SnipReviewStatus.ReadyForSignOff, SnipReviewStatus.Normalize("Ready for sign-off"));
            Assert.Equal(SnipReviewStatus.Open, SnipReviewStatus.Normalize("bogus"));
            Assert.Equal(SnipReviewStatus.Accepted, SnipReviewStatus.FromLegacyReviewed(true, null));
            Assert.Equal(SnipReviewStatus.Declined, SnipReviewStatus.FromLegacyReviewed(true, "declined"));

            // With requireComment a whitespace-only reason is refused and the status stays Open.
            Assert.False(_host.Ui(() => links.SetReviewStatus(book, snip, "Declined", "  ", requireComment: true)));
            Assert.Equal("Open", Status(book, snip));
            Assert.True(_host.Ui(() => links.SetReviewStatus(book, snip, "Declined", "No stamp", requireComment: true)));
            // Setting Declined again without a comment still succeeds, and the single comment
            // shows that no second entry was added.
            Assert.True(_host.Ui(() => links.SetReviewStatus(book, snip, "Declined")));
            Assert.Single(Comments(book, snip));
            // SetReviewed(true) maps to Accepted.
            Assert.True(_host.Ui(() => links.SetReviewed(book, snip, true)));
            Assert.Equal("Accepted", Status(book, snip));
            // Each call syncs again before reading the task, so the result reflects the snip's
            // current status.
            Func<AuditTaskStatus> task = () => _host.Ui(() =>
            {
                // The lowercase "t9" still reaches the stored "T9", as the SignedOff result shows.
                EvidenceSignOffService.SyncTaskCompletion(book, new[] { "t9" });
                return WorkProgramStore.TryGetTask(book, "T9", out AuditTask t) ? t.Status : AuditTaskStatus.Failed;
            });
            Assert.Equal(AuditTaskStatus.SignedOff, task());
            // Moving the only snip out of Accepted takes the task out of SignedOff on the next
            // sync.
            Assert.True(_host.Ui(() => links.SetReviewStatus(book, snip, "ReadyForSignOff")));
            Assert.NotEqual(AuditTaskStatus.SignedOff, task());
            Assert.False(_host.Ui(() => links.AddReviewComment(book, snip, " ")));
            // An unknown snip id makes SetReviewStatus return false.
            Assert.False(_host.Ui(() => links.SetReviewStatus(book, "no-such-snip", "Accepted")));
        }

        /// <summary>
        /// Review state must be read back from the saved file, not from memory.
        /// </summary>
        [Fact]
        public void Review_status_and_comments_survive_saving_and_reopening_the_workbook()
        {
            Excel.Workbook book = NewBookWithSnips(1, null);
            string snip = _host.Ui(() => CysaFenCellLinkService.Instance.GetLinksForWorkbook(CysaFenCellLinkService.GetWorkbookKey(book)).Single().SnipId);
            string path = Path.Combine(TestDocuments.NewFolder(), "reviewed.xlsx");
            string key = _host.Ui(() =>
            {
                CysaFenCellLinkService.Instance.SetReviewStatus(book, snip, "Declined", "Stamp missing", requireComment: true);
                book.SaveAs(path);
                // The key is captured before Close, because the closed Workbook object can't be
                // used to compute it afterwards.
                string saved = CysaFenCellLinkService.GetWorkbookKey(book);
                book.Close(false);
                return saved;
            });
            // Waiting until the cached state for that key is gone means the reopened values can
            // only come from the file.
            Assert.True(_host.WaitFor(() => CysaFenCellLinkService.Instance.GetCachedState(key) == null, 5000));
            Excel.Workbook reopened = _host.Ui(() => _host.App.Workbooks.Open(path));
            // Loads the review state for the reopened workbook explicitly before it is queried.
            _host.Ui(() => Globals.ThisAddIn.EnsureEvidenceReviewStateLoaded(reopened));
            Assert.Equal("Declined", Status(reopened, snip));
            Assert.Contains(Comments(reopened, snip), c => c.Body.Contains("Stamp missing"));
        }

        [Fact]
        public void Settings_are_saved_applied_and_shown_again()
        {
            // The values of these settings are recorded first so the finally block can restore
            // them all.
            var names = new[] { "TextSnipColor", "ZoomSensitivity", "ZoomSmoothness", "ContinuousScrollSpeed", "UiLanguage", "IconThemeOverride", "DefaultSnipAutoMoveDirection", "CheckForUpdates", "ConfirmOverwriteBeforeSnipWrite", "AlwaysUseDocumentPack", "DocumentPackThreshold" };
            var before = names.ToDictionary(n => n, n => ExcelAddIn1.Properties.Settings.Default[n]);
            // The viewer is opened if needed so the test can check that it picks up the new zoom
            // and auto-move values.
            if (!ViewerShown()) _host.RaiseClick(_host.Ribbon.toggleViewer);
            ImageViewerControl viewer = _host.Ui(() => Field<ImageViewerControl>(_host.Ribbon, "_viewer"));
            try
            {
                Answer("Settings", form =>
                {
                    // R 0x12, G 0x34 and B 0x56 are expected to be stored as "#123456".
                    Field<Dictionary<string, Panel>>(form, "_colorPanels")["TextSnipColor"].BackColor = Color.FromArgb(0x12, 0x34, 0x56);
                    Field<NumericUpDown>(form, "_zoomSensitivityUpDown").Value = 2.5m;
                    Field<NumericUpDown>(form, "_zoomSmoothnessUpDown").Value = 0.5m;
                    Field<NumericUpDown>(form, "_continuousScrollSpeedUpDown").Value = 3m;
                    Field<ComboBox>(form, "_uiLanguageCombo").SelectedItem = "Deutsch";
                    Field<ComboBox>(form, "_iconThemeOverrideCombo").SelectedItem = "Dark";
                    Field<ComboBox>(form, "_defaultSnipAutoMoveCombo").SelectedItem = "Right";
                    Field<CheckBox>(form, "_checkForUpdatesCheckBox").Checked = false;
                    Field<CheckBox>(form, "_confirmOverwriteCheckBox").Checked = false;
                    Field<CheckBox>(form, "_alwaysUseDocumentPackCheckBox").Checked = true;
                    Field<NumericUpDown>(form, "_documentPackThresholdUpDown").Value = 7;
                    // Save is pressed inside the handler, so the form saves before the handler
                    // returns OK as its result.
                    Descendants(form).OfType<Button>().Single(b => b.Text == "Save").PerformClick();
                    return DialogResult.OK;
                });
                _host.RaiseClick(_host.Ribbon.settingsButton);

                var s = ExcelAddIn1.Properties.Settings.Default;
                // Reload discards in-memory values and reads the stored ones, so these assertions
                // check what was actually saved.
                s.Reload();
                Assert.Equal("#123456", s.TextSnipColor);
                Assert.Equal(Color.FromArgb(0x12, 0x34, 0x56).ToArgb(), SnipColors.Text.ToArgb());
                Assert.Equal(2.5, s.ZoomSensitivity);
                Assert.Equal(3.0, s.ContinuousScrollSpeed);
                Assert.Equal("Right", s.DefaultSnipAutoMoveDirection);
                Assert.False(s.CheckForUpdates);
                Assert.False(s.ConfirmOverwriteBeforeSnipWrite);
                Assert.Equal(7, s.DocumentPackThreshold);
                // Choosing "Deutsch" stores the language code "de", and the ribbon is relabelled
                // at once.
                Assert.Equal("de", UiLocalization.GetLanguageCode());
                Assert.Equal("Einstellungen", _host.Ui(() => _host.Ribbon.settingsButton.Label));
                Assert.True(_host.Ui(() => Field<bool>(_host.Ribbon, "_useDarkIcons")));
                Assert.Equal(2.5f, _host.Ui(() => Field<CustomImageBox>(viewer, "imageViewer").ZoomSensitivity));
                Assert.Equal(SnipAutoMoveDirection.Right, _host.Ui(() => Field<DocumentNavigationPanel>(viewer, "_navigationPanel").AutoMoveDirection));

                decimal shownZoom = 0;
                string shownLanguage = null;
                // A second opening that is cancelled must show the saved values again.
                Answer("Settings", form =>
                {
                    shownZoom = Field<NumericUpDown>(form, "_zoomSensitivityUpDown").Value;
                    shownLanguage = Field<ComboBox>(form, "_uiLanguageCombo").SelectedItem as string;
                    return DialogResult.Cancel;
                });
                _host.RaiseClick(_host.Ribbon.settingsButton);
                Assert.Equal(2.5m, shownZoom);
                Assert.Equal("Deutsch", shownLanguage);
            }
            finally
            {
                // Restores and saves every recorded setting, then reapplies labels, theme and
                // viewer preferences through private methods so later tests see the old state.
                foreach (var pair in before) ExcelAddIn1.Properties.Settings.Default[pair.Key] = pair.Value;
                ExcelAddIn1.Properties.Settings.Default.Save();
                _host.DialogHandler = null;
                _host.Ui(() => { Invoke(_host.Ribbon, "ApplyLocalizedRibbonLabels"); Invoke(_host.Ribbon, "RefreshThemeIfChanged"); viewer?.RefreshUserPreferences(); });
            }
        }

        /// <summary>
        /// Out-of-range stored values are pulled into the form's ranges: 9 becomes 5.0, 3 becomes
        /// 0.95 and 0.01 becomes 0.25.
        /// </summary>
        [Fact]
        public void Settings_form_clamps_stored_values_to_its_ranges()
        {
            var s = ExcelAddIn1.Properties.Settings.Default;
            double zoom = s.ZoomSensitivity, smooth = s.ZoomSmoothness, speed = s.ContinuousScrollSpeed;
            try
            {
                s.ZoomSensitivity = 9; s.ZoomSmoothness = 3; s.ContinuousScrollSpeed = 0.01;
                decimal[] shown = null;
                Answer("Settings", form =>
                {
                    shown = new[] { "_zoomSensitivityUpDown", "_zoomSmoothnessUpDown", "_continuousScrollSpeedUpDown" }
                        .Select(n => Field<NumericUpDown>(form, n).Value).ToArray();
                    return DialogResult.Cancel;
                });
                _host.RaiseClick(_host.Ribbon.settingsButton);
                Assert.Equal(new[] { 5.0m, 0.95m, 0.25m }, shown);
            }
            finally
            {
                // Puts back the in-memory values read before the test.
                s.ZoomSensitivity = zoom; s.ZoomSmoothness = smooth; s.ContinuousScrollSpeed = speed;
                _host.DialogHandler = null;
            }
        }

        /// <summary>
        /// Clicking the second navigation card's title must change the selected section, and that
        /// title must appear among the content labels.
        /// </summary>
        [Fact]
        public void Learn_opens_its_sections_and_navigates_them()
        {
            _host.RaiseClick(_host.Ribbon.learnButton);
            LearnForm learn = _host.Ui(() => Application.OpenForms.OfType<LearnForm>().Single());
            try
            {
                string first = _host.Ui(() => SectionTitle(learn));
                var cards = _host.Ui(() => Field<System.Collections.IList>(learn, "_navCards").Cast<object>().ToList());
                Assert.True(cards.Count > 1);
                // The card is a private type, so its TitleLabel is read by reflection and clicked
                // through the protected OnClick.
                _host.Ui(() => Click((Control)cards[1].GetType().GetProperty("TitleLabel").GetValue(cards[1])));
                string second = _host.Ui(() => SectionTitle(learn));
                Assert.NotEqual(first, second);
                Assert.Contains(_host.Ui(() => Descendants(Field<Control>(learn, "_contentTable")).OfType<Label>().Select(l => l.Text).ToList()), t => t == second);
            }
            finally
            {
                _host.Ui(() => learn.Close());
            }
        }

        /// <summary>
        /// The prompt is expected to open twice. The first time it gets an empty key and then a
        /// test key. The second time it is cancelled.
        /// </summary>
        [Fact]
        public void Licence_activation_is_refused_and_an_empty_key_is_refused_by_the_form()
        {
            string keyBefore = ExcelAddIn1.Properties.Settings.Default.LicenseKeyProtected;
            var errors = new List<string>();
            int shown = 0;
            bool closedOnRefusal = false;
            _host.DialogHandler = form =>
            {
                // Returning null leaves any other form to close as usual.
                if (!(form is LicensePromptForm prompt)) return null;
                shown++;
                var key = Field<TextBox>(prompt, "_keyBox");
                var ok = (Button)prompt.AcceptButton;
                // errors[0] is the label as first shown. errors[1] is read after the empty key is
                // refused, and errors[2] when the form opens again.
                errors.Add(Field<Label>(prompt, "_errorLabel").Text);
                if (shown == 1)
                {
                    key.Text = "";
                    // The refused key leaves the form open (under Mono a DialogResult set on a modal form closes it).
                    prompt.FormClosing += (s, e) => closedOnRefusal |= key.Text == "";
                    ok.PerformClick();
                    errors.Add(Field<Label>(prompt, "_errorLabel").Text);
                    // If the refusal had set a result, the prompt ends with Abort. closedOnRefusal
                    // then fails the test.
                    if (prompt.DialogResult != DialogResult.None) return DialogResult.Abort;
                    // The test key passes the form's own check but cannot be validated, so the
                    // prompt opens a second time and is cancelled there.
                    key.Text = "CF-TEST-0000";
                    return DialogResult.OK;
                }
                return DialogResult.Cancel;
            };
            try
            {
                _host.RaiseClick(_host.Ribbon.licenseButton);
            }
            finally
            {
                _host.DialogHandler = null;
            }
            Assert.Equal(2, shown);
            Assert.False(closedOnRefusal);
            Assert.Equal("Enter a license key.", errors[1]);
            Assert.Equal("License validation is not configured. Provide a Firebase project ID.", errors[2]);
            Assert.False(LicenseService.Instance.IsLicensed);
            // The stored protected key must be unchanged by the refused activation.
            Assert.Equal(keyBefore, ExcelAddIn1.Properties.Settings.Default.LicenseKeyProtected);
        }

        [Fact]
        public void Update_check_offers_a_newer_version_until_it_is_ignored_and_not_an_older_one()
        {
            var s = ExcelAddIn1.Properties.Settings.Default;
            string dismissed = s.UpdateCheckDismissedVersion;
            bool check = s.CheckForUpdates;
            // The manifest variable is read by the server at each request, so reassigning it
            // changes the next response.
            string manifest = "{\"version\":\"2.1\",\"downloadUrl\":\"https://example.invalid/d\"}";
            try
            {
                WithManifest(() => manifest, () =>
                {
                    s.CheckForUpdates = true;
                    s.UpdateCheckDismissedVersion = "";
                    // The check runs once a session; this test starts a session's first use again.
                    SetStatic(typeof(UpdateCheckService), "_checkScheduled", 0);
                    SetStatic(typeof(UpdateCheckService), "_promptShownThisSession", 0);
                    bool offered = false;
                    // The assignment inside the condition runs only for UpdateAvailableForm, where
                    // it records the offer and gives true. Answering Ignore should store 2.1 as
                    // dismissed.
                    _host.DialogHandler = form => form.GetType().Name == "UpdateAvailableForm" && (offered = true) ? DialogResult.Ignore : (DialogResult?)null;
                    // Closing the viewer first, then opening it, makes the opening trigger the
                    // check.
                    if (ViewerShown()) _host.RaiseClick(_host.Ribbon.toggleViewer);
                    _host.RaiseClick(_host.Ribbon.toggleViewer);
                    Assert.True(_host.WaitFor(() => offered, 15000));
                    Assert.True(_host.WaitFor(() => s.UpdateCheckDismissedVersion == "2.1", 5000));
                    _host.Ui(() => s.Reload());
                    Assert.Equal("2.1", s.UpdateCheckDismissedVersion);
                    // Once 2.1 is dismissed, a direct check finds nothing to offer.
                    Assert.Null(UpdateCheckService.CheckForUpdateAsync(CancellationToken.None).Result);

                    // An older version than the installed one is not offered either.
                    manifest = "{\"version\":\"0.9\"}";
                    Assert.Null(UpdateCheckService.CheckForUpdateAsync(CancellationToken.None).Result);
                });
            }
            finally
            {
                _host.DialogHandler = null;
                s.UpdateCheckDismissedVersion = dismissed;
                s.CheckForUpdates = check;
                s.Save();
            }
        }

        [Fact]
        public void Update_check_compares_versions_in_their_short_forms()
        {
            string dismissed = ExcelAddIn1.Properties.Settings.Default.UpdateCheckDismissedVersion;
            string manifest = null;
            try
            {
                WithManifest(() => manifest, () =>
                {
                    ExcelAddIn1.Properties.Settings.Default.UpdateCheckDismissedVersion = "v1.5";
                    // The argument is inserted into the JSON as-is, so strings are passed with
                    // quotes and "2" is sent as a bare number. The function returns null when no
                    // update is offered.
                    Func<string, Version> latest = v =>
                    {
                        manifest = "{\"version\":" + v + "}";
                        return UpdateCheckService.CheckForUpdateAsync(CancellationToken.None).Result?.LatestVersion;
                    };
                    Assert.Null(latest("\"1.0\""));          // equal to the installed 1.0.0.0
                    Assert.Null(latest("\"v1.5.0\""));       // covered by the dismissed 1.5
                    Assert.Null(latest("\"1..6\""));         // not a version
                    Assert.Equal(new Version(1, 5, 0, 1), latest("\"1.5.0.1\""));
                    // The bare number 2 comes back as 2.0.0.0.
                    Assert.Equal(new Version(2, 0, 0, 0), latest("2"));
                });
            }
            finally
            {
                ExcelAddIn1.Properties.Settings.Default.UpdateCheckDismissedVersion = dismissed;
            }
        }

        // ---- helpers ----

        private bool ViewerShown() => _host.Ui(() =>
        {
            // Asks the ribbon's private EnsureViewerPaneForActiveWindow with false, then reads the
            // returned context's Pane property. A null context or pane counts as not shown.
            object context = _host.Ribbon.GetType().GetMethod("EnsureViewerPaneForActiveWindow", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(_host.Ribbon, new object[] { false });
            var pane = context?.GetType().GetProperty("Pane")?.GetValue(context) as Microsoft.Office.Tools.CustomTaskPane;
            return pane != null && pane.Visible;
        });

        /// <summary>
        /// Writes a two-line PDF, then links cells B1 to Bn to rectangles on its page 1 with one
        /// snip each. Every snip carries taskId, which may be null.
        /// </summary>
        private Excel.Workbook NewBookWithSnips(int count, string taskId)
        {
            string pdf = TestDocuments.Pdf(Path.Combine(TestDocuments.NewFolder(), "evidence.pdf"), new[] { "Invoice 100", "Total 250.00" });
            return _host.Ui(() =>
            {
                Excel.Workbook wb = _host.App.Workbooks.Add();
                var sheet = (Excel.Worksheet)wb.Worksheets[1];
                for (int i = 0; i < count; i++)
                {
                    Excel.Range cell = sheet.Range["B" + (i + 1)];
                    // Gives each linked cell a value: 100 in B1, 101 in B2.
                    cell.Value2 = 100 + i;
                    // Each rectangle is 120 by 20 and starts 30 px below the last, so for i = 0
                    // and i = 1 the tops are 10 and 40.
                    Assert.NotNull(CysaFenCellLinkService.Instance.Upsert(cell, pdf, 1, new Rectangle(10, 10 + 30 * i, 120, 20), SnipColors.Text, taskId: taskId));
                }
                return wb;
            });
        }

        /// <summary>
        /// Single() throws if the snip has no review item.
        /// </summary>
        private string Status(Excel.Workbook book, string snip) =>
            _host.Ui(() => EvidenceReviewItem.BuildForWorkbook(book).Single(i => i.SnipId == snip).ReviewStatus);

        /// <summary>
        /// Returns null when the service has no comments for the snip.
        /// </summary>
        private IList<SnipReviewComment> Comments(Excel.Workbook book, string snip) =>
            _host.Ui(() => CysaFenCellLinkService.Instance.TryGetReviewComments(book, snip, out IList<SnipReviewComment> c) ? c : null);

        /// <summary>
        /// Finds the CysaFen.Review popup on Excel's "Cell" command bar and clicks its button with
        /// the given tag. Single() throws if either one is missing or appears twice.
        /// </summary>
        private void Click(string tag) => _host.Ui(() =>
        {
            var popup = _host.App.CommandBars["Cell"].Controls.Cast<CommandBarControl>().OfType<CommandBarPopup>().Single(p => p.Tag == "CysaFen.Review");
            popup.Controls.Cast<CommandBarControl>().OfType<CommandBarButton>().Single(b => b.Tag == tag).PerformClick();
        });

        /// <summary>Answers the next dialog with the given title through the step; others close as usual.</summary>
        private void Answer(string title, Func<Form, DialogResult> step) =>
            _host.DialogHandler = form => form.Text.StartsWith(title) ? step(form) : (DialogResult?)null;

        private static DialogResult TextOf(Form form, string text)
        {
            // The first text box in the dialog is the one that gets the text.
            Descendants(form).OfType<TextBox>().First().Text = text;
            return DialogResult.OK;
        }

        private static DialogResult SaveAs(Form form, string path)
        {
            // In the file dialog the editable combo box, with DropDown style, is taken as the
            // file-name box.
            Descendants(form).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
            // "&Save" covers a label with a mnemonic. The result is whatever DialogResult the
            // click left on the form.
            Descendants(form).OfType<Button>().First(b => b.Text == "Save" || b.Text == "&Save").PerformClick();
            return form.DialogResult;
        }

        private void SelectRow(EvidenceReviewTaskPaneControl pane, int index) => _host.Ui(() =>
        {
            // Clears the selection first so only the given row stays selected.
            Grid(pane).ClearSelection();
            Grid(pane).Rows[index].Selected = true;
        });

        private static DataGridView Grid(EvidenceReviewTaskPaneControl pane) => Field<DataGridView>(pane, "_grid");

        /// <summary>
        /// Matches the item text exactly, including the ellipsis.
        /// </summary>
        private static ToolStripItem MenuItem(EvidenceReviewTaskPaneControl pane, string text) =>
            Field<ContextMenuStrip>(pane, "_moreActionsMenu").Items.Cast<ToolStripItem>().Single(i => i.Text == text);

        private static string SectionTitle(LearnForm learn)
        {
            object section = Field<object>(learn, "_selectedSection");
            return (string)section.GetType().GetProperty("Title").GetValue(section);
        }

        private static void Click(Control control) =>
            typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { EventArgs.Empty });

        private static T Field<T>(object owner, string name)
        {
            // Walks up the base types because GetField does not return private fields declared on
            // a base class.
            for (Type t = owner.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (f != null) return (T)f.GetValue(owner);
            }
            // Reports the runtime type name when no type in the chain has the field.
            throw new MissingFieldException(owner.GetType().Name, name);
        }

        /// <summary>
        /// Only finds non-public instance methods and calls them with no arguments.
        /// </summary>
        private static void Invoke(object owner, string method) =>
            owner.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(owner, null);

        private static void SetStatic(Type type, string name, object value) =>
            type.GetField(name, BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, value);

        /// <summary>
        /// Yields controls depth-first, each one before its own children.
        /// </summary>
        private static IEnumerable<Control> Descendants(Control root)
        {
            foreach (Control child in root.Controls)
            {
                yield return child;
                foreach (Control nested in Descendants(child)) yield return nested;
            }
        }

        /// <summary>Serves the manifest on a loopback port that CYSAFEN_UPDATE_MANIFEST_URL points at while the step runs.</summary>
        private static void WithManifest(Func<string> body, Action step)
        {
            using (var server = new HttpListener())
            {
                // Port 0 lets the OS choose a free loopback port. The probe is stopped so
                // HttpListener can bind that port.
                var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                server.Prefixes.Add("http://127.0.0.1:" + port + "/");
                server.Start();
                ThreadPool.QueueUserWorkItem(_ => Serve(server, body));
                // The variable is cleared in finally, and stopping the server ends the Serve loop.
                Environment.SetEnvironmentVariable("CYSAFEN_UPDATE_MANIFEST_URL", "http://127.0.0.1:" + port + "/latest.json");
                try { step(); }
                finally
                {
                    Environment.SetEnvironmentVariable("CYSAFEN_UPDATE_MANIFEST_URL", null);
                    server.Stop();
                }
            }
        }

        /// <summary>
        /// Answers every request on any path with body() as it is at that moment, or an empty body
        /// for null. It stops when listening ends or any request fails.
        /// </summary>
        private static void Serve(HttpListener server, Func<string> body)
        {
            while (server.IsListening)
            {
                try
                {
                    HttpListenerContext context = server.GetContext();
                    byte[] bytes = Encoding.UTF8.GetBytes(body() ?? "");
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
                catch (Exception) { return; }
            }
        }
    }
}
