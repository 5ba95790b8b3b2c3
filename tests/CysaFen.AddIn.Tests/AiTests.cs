/*
 * Exercises the add-in's AI features on the shared add-in host: field extraction, the agent and
 * its commit into cells, the work-program task store and runner, and the ChatGPT connection. Each
 * step that touches forms, workbooks or services runs on the host's UI thread through Ui, and each
 * wait polls through WaitFor. The OpenAI settings are pointed at a local HTTP server through
 * process-wide environment variables before a run, and LoopingApi keeps answering with further
 * tool calls to reach the extraction service's stopping rules. Private fields and non-public
 * handlers are reached by reflection through Private and Invoke, so renaming them breaks these
 * tests at run time rather than at build.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ExcelAddIn1;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace CysaFen.AddIn.Tests
{
    /// <summary>AI Extract, the Excel Agent, Autopilot and Connect ChatGPT, from the code behind their
    /// licence checks, with the Responses API stand-in started by each test.</summary>
    [Collection("AddIn")]
    public class AiTests
    {
        /// <summary>
        /// The one fixture shared by every class in the "AddIn" collection; xUnit runs a
        /// collection's tests one after another, which the environment variables set below depend
        /// on.
        /// </summary>
        private readonly AddInFixture _host;
        public AiTests(AddInFixture host) { _host = host; }

        [Fact]
        public void AiExtract_form_extracts_the_defined_fields_from_a_loaded_document_into_the_sheet()
        {
            using (StartApi())
            {
                // LoadDocuments gives each test a new workbook and waits until the viewer holds
                // the generated two-line PDF.
                var (book, viewer) = LoadDocuments(TestDocuments.Pdf(Path.Combine(TestDocuments.NewFolder(), "invoice.pdf"),
                    new[] { "Invoice number: INV-2048", "Total: 1250.00" }));
                var form = _host.Ui(() =>
                {
                    // The form is built and shown on the UI thread so its controls exist before
                    // the grid and buttons are used.
                    var f = new AiExtractionForm(viewer.DocumentManager, viewer);
                    f.Show();
                    var fields = Private<DataGridView>(f, "_fieldGrid");
                    fields.Rows.Add("Invoice number", "", "text");
                    fields.Rows.Add("Total", "", "text");
                    // The run continues in the background after this click, so the lambda returns
                    // the form at once and the wait below watches for the end of the run.
                    Private<Button>(f, "_runButton").PerformClick();
                    return f;
                });
                try
                {
                    // The write button turning enabled marks a finished run; the status label,
                    // read after the wait, becomes the failure text, so a failed run reports its
                    // own reason.
                    Assert.True(_host.WaitFor(() => Private<Button>(form, "_writeButton").Enabled, 30000),
                        _host.Ui(() => Private<Label>(form, "_statusLabel").Text));
                    _host.Ui(() =>
                    {
                        ((Excel.Worksheet)book.ActiveSheet).Range["B2"].Select();
                        Private<Button>(form, "_writeButton").PerformClick();
                        var sheet = (Excel.Worksheet)book.ActiveSheet;
                        Assert.Equal("Invoice number", sheet.Range["C2"].Value2);
                        Assert.Equal("INV-2048", sheet.Range["C3"].Value2);
                        // Convert.ToString accepts the cell whether it was stored as text or as a
                        // number.
                        Assert.Equal("1250.00", Convert.ToString(sheet.Range["D3"].Value2));
                        // Each result row's Tag carries the field's result, whose source page and
                        // box are checked for every field.
                        var evidence = Private<DataGridView>(form, "_resultGrid").Rows.Cast<DataGridViewRow>()
                            .Select(r => (AiExtractionFieldResult)r.Tag).ToList();
                        Assert.All(evidence, f => Assert.True(f.SourcePage == 1 && f.BoundingBox != null, f.FieldName));
                        // The written value cell must have a link, and the document must hold a
                        // highlight for that same cell and snip id.
                        Assert.True(CysaFenCellLinkService.Instance.TryGetByCell(sheet.Range["C3"], out var link));
                        Assert.Equal(1, link.Page);
                        Assert.Contains(viewer.DocumentManager.GetDocument(0).Highlights, h => h.CellAddress == "C3" && h.SnipId == link.SnipId);
                    });
                }
                finally { _host.Ui(() => form.Close()); }
            }
        }

        [Fact]
        public void ExcelAgent_proposals_over_the_selected_range_are_committed_into_the_cells_with_snips()
        {
            // Only dialogs raised during this test should be in the fixture's Messages.
            _host.ClearMessages();
            using (StartApi())
            {
                var (book, viewer) = LoadDocuments(TestDocuments.Pdf(Path.Combine(TestDocuments.NewFolder(), "statement.pdf"),
                    new[] { "Account holder: Jane Miller", "Closing balance: 9876.54" }));
                _host.Ui(() =>
                {
                    var sheet = (Excel.Worksheet)book.ActiveSheet;
                    sheet.Range["A1"].Value2 = "Account holder";
                    sheet.Range["B1"].Value2 = "Closing balance";
                    // B2 already holds the balance that is in the document, which the assertions
                    // below depend on.
                    sheet.Range["B2"].Value2 = 9876.54;
                    sheet.Range["A1:B2"].Select();
                });
                // The document list is read on the UI thread, where the viewer's document manager
                // is used.
                var documents = _host.Ui(() => Enumerable.Range(0, viewer.DocumentManager.Count).Select(viewer.DocumentManager.GetDocument).ToList());
                // RunAgent drives the client and tools directly, so no licence check runs here.
                ExcelAgentRunResult run = RunAgent(viewer, documents, "Fill row 2 from the documents.");
                var commit = _host.Ui(() => new ExcelAgentCommitService().Commit(viewer, run, book, true));
                _host.Ui(() =>
                {
                    var sheet = (Excel.Worksheet)book.ActiveSheet;
                    Assert.Equal("Jane Miller", Convert.ToString(sheet.Range["A2"].Value2));
                    // The balance the sheet already holds agrees with the document: the proposed tick snip lands on it.
                    Assert.Equal("✓", sheet.Range["B2"].Value2);
                    Assert.Contains(documents[0].Highlights, h => h.CellAddress == "B2" && h.Color == SnipColors.Tick);
                });
                // At least two snips are expected, matching the A2 value and the B2 tick checked
                // above; the commit's messages explain a shortfall.
                Assert.True(commit.SnipsCreated >= 2, string.Join("; ", commit.Messages));
            }
        }

        [Fact]
        public void Empty_prompt_or_no_documents_get_the_codes_own_messages()
        {
            var (book, viewer) = LoadDocuments(TestDocuments.Pdf(Path.Combine(TestDocuments.NewFolder(), "memo.pdf"), new[] { "Reference: M-1" }));
            // A plain shown form hosts the pane and is closed in the finally block.
            var host = _host.Ui(() => { var f = new Form(); f.Show(); return f; });
            try
            {
                var pane = _host.Ui(() => { var p = new AgentTaskPaneControl(() => viewer); host.Controls.Add(p); return p; });
                // Each call refills the pane's document list, ticks or unticks all of it, sets the
                // prompt, clicks Run and returns the status text.
                string RunPane(string prompt, bool tickDocuments) => RunAndRead(pane, "_runButton", "_statusLabel", () =>
                {
                    var documents = Private<CheckedListBox>(pane, "_documentList");
                    AiExtractionForm.FillDocumentList(documents, viewer.DocumentManager);
                    for (int i = 0; i < documents.Items.Count; i++) documents.SetItemChecked(i, tickDocuments);
                    Private<TextBox>(pane, "_promptBox").Text = prompt;
                });
                // A prompt of one space counts as empty, and the prompt is checked before the
                // documents.
                Assert.Equal("Enter a prompt before running Excel Agent.", RunPane(" ", true));
                // With a prompt given and nothing ticked, the document check is the one that
                // answers.
                Assert.Equal("Select one or more CysaFen documents for this Excel Agent run.", RunPane("Fill the cells.", false));
                // With both given, ExcelAgentService's own licence test refuses.
                Assert.Equal("Your CysaFen license does not include AI or Personal AI.", RunPane("Fill the cells.", true));

                var form = _host.Ui(() => { var f = new AiExtractionForm(viewer.DocumentManager, viewer); f.Show(); return f; });
                try
                {
                    Assert.Equal("Select at least one document before running AI Extract.", RunAndRead(form, "_runButton", "_statusLabel", () =>
                    {
                        var documents = Private<CheckedListBox>(form, "_documentList");
                        // Every document is unticked, so the extraction form's own check answers
                        // before anything else runs.
                        for (int i = 0; i < documents.Items.Count; i++) documents.SetItemChecked(i, false);
                    }));
                }
                finally { _host.Ui(() => form.Close()); }
            }
            finally { _host.Ui(() => host.Close()); }
        }

        [Fact]
        public void AiExtract_stops_at_the_tool_round_limit_and_on_a_repeated_batch()
        {
            var (book, viewer) = LoadDocuments(TestDocuments.Pdf(Path.Combine(TestDocuments.NewFolder(), "loop.pdf"), new[] { "Total: 5.00" }));
            // Each call starts its own looping server, points the settings at it and returns the
            // error text followed by the number of requests served.
            string Run(bool repeat)
            {
                using (var api = new LoopingApi(repeat))
                {
                    Environment.SetEnvironmentVariable("OPENAI_RESPONSES_URL", api.Url);
                    Environment.SetEnvironmentVariable("OPENAI_API_KEY", "test-key");
                    // RunAsync is started on the UI thread but awaited on the test thread, so the
                    // UI thread stays free for work the run posts back to it.
                    var run = _host.Ui(() => new AiExtractionService().RunAsync(viewer, new[] { viewer.DocumentManager.GetDocument(0) },
                        new[] { new AiExtractionFieldDefinition { Name = "Total" } }, null, null, new CancellationTokenSource(30000).Token));
                    // GetAwaiter().GetResult() rethrows the task's own exception rather than an
                    // AggregateException, so Assert.Throws sees the InvalidOperationException.
                    var error = Assert.Throws<InvalidOperationException>(() => run.GetAwaiter().GetResult());
                    return error.Message + " after " + api.Requests;
                }
            }

            // An identical batch may come three times; the fourth stops the run.
            Assert.Equal("AI Extract stopped because it repeated the same actions without making progress. Refine the instructions and try again. after 4", Run(true));
            // Rounds 1 to 100 run; the 101st response with calls stops it.
            Assert.Equal("AI Extract stopped because it exceeded the safe tool-round limit. Refine the instructions and try again. after 101", Run(false));
        }

        [Fact]
        public void Commit_holds_back_low_confidence_writes_for_review()
        {
            var (book, viewer) = LoadDocuments(TestDocuments.Pdf(Path.Combine(TestDocuments.NewFolder(), "conf.pdf"), new[] { "Amount: 10.00" }));
            // The run result is built by hand, so the commit rules are checked without a model.
            var run = new ExcelAgentRunResult { TaskTypeKey = "general" };
            string sheetName = _host.Ui(() => ((Excel.Worksheet)book.ActiveSheet).Name);
            // Three proposals carry the same value: 0.30 is held back, 0.90 is written, and 0.0 is
            // written as well, which places the hold-back limit above 0.30 and at or below 0.90.
            foreach (var (cell, confidence) in new[] { ("A1", 0.30), ("A2", 0.90), ("A3", 0.0) })
                run.WriteProposals.Add(new ExcelAgentWriteProposal { WorksheetName = sheetName, CellAddress = cell, Value = "10.00", Confidence = confidence, ContextualSupportValidated = true });
            var commit = _host.Ui(() => new ExcelAgentCommitService().Commit(viewer, run, book, true));
            // Held-back cells are named as sheet!cell, and here only A1 is expected.
            Assert.Equal(new[] { sheetName + "!A1" }, commit.NeedsHumanCells);
            Assert.Contains(commit.Messages, m => m.StartsWith("Held back " + sheetName + "!A1 for review: confidence"));
            _host.Ui(() =>
            {
                var sheet = (Excel.Worksheet)book.ActiveSheet;
                // The held-back cell is never written and stays empty.
                Assert.Null(sheet.Range["A1"].Value2);
                // A confidence of 0 counts as unreported and is written.
                Assert.Equal(10.0, Convert.ToDouble(sheet.Range["A2"].Value2));
                Assert.Equal(10.0, Convert.ToDouble(sheet.Range["A3"].Value2));
            });
        }

        [Fact]
        public void Task_status_follows_runs_and_sign_off()
        {
            _host.Ui(() =>
            {
                var book = _host.App.Workbooks.Add();
                // The task is stored in a new blank workbook, so no other test's tasks interfere.
                var task = AuditTask.Create("general", null, null);
                task.Title = "Agree totals";
                Assert.True(WorkProgramStore.Save(book, task));
                // Status re-reads the stored task each time instead of the local copy, so each
                // assertion checks what the store kept.
                AuditTaskStatus Status() { WorkProgramStore.TryGetTask(book, task.TaskId, out var t); return t.Status; }
                Assert.Equal(AuditTaskStatus.Pending, Status());
                WorkProgramStore.SetStatus(book, task.TaskId, AuditTaskStatus.Running, "Running...");
                Assert.Equal(AuditTaskStatus.Running, Status());
                // Only the third count differs between these two calls: 1 gives NeedsAttention and
                // 0 gives ReadyForReview.
                WorkProgramStore.RecordRunResult(book, task.TaskId, new ExcelAgentRunResult(), 2, 2, 1, "2 cells written");
                Assert.Equal(AuditTaskStatus.NeedsAttention, Status());
                WorkProgramStore.RecordRunResult(book, task.TaskId, new ExcelAgentRunResult(), 2, 2, 0, "2 cells written");
                Assert.Equal(AuditTaskStatus.ReadyForReview, Status());
                WorkProgramStore.SetSignedOff(book, task.TaskId, true);
                Assert.Equal(AuditTaskStatus.SignedOff, Status());
                // Withdrawing the sign-off returns the task to ReadyForReview.
                WorkProgramStore.SetSignedOff(book, task.TaskId, false);
                Assert.Equal(AuditTaskStatus.ReadyForReview, Status());
            });
        }

        [Fact]
        public void Autopilot_tasks_are_imported_edited_kept_in_the_saved_workbook_and_run()
        {
            _host.ClearMessages();
            var (book, viewer) = LoadDocuments(TestDocuments.Pdf(Path.Combine(TestDocuments.NewFolder(), "ledger.pdf"), new[] { "Balance: 77.00" }));
            string path = Path.Combine(TestDocuments.NewFolder(), "program.xlsx");
            var host = _host.Ui(() => { var f = new Form(); f.Show(); return f; });
            try
            {
                var pane = _host.Ui(() =>
                {
                    var sheet = (Excel.Worksheet)book.ActiveSheet;
                    sheet.Range["A1"].Value2 = "Task";
                    sheet.Range["A2"].Value2 = "Agree the balance";
                    sheet.Range["A3"].Value2 = "Check the ledger";
                    // The selection includes the header cell A1, yet the assertion below expects
                    // only the two task titles to be imported.
                    sheet.Range["A1:A3"].Select();
                    var p = new WorkProgramTaskPaneControl(() => viewer, false, true);
                    host.Controls.Add(p);
                    // The import handler is called by reflection with a null sender, as a click on
                    // the pane's button would.
                    Invoke(p, "ImportButton_Click", null, EventArgs.Empty);
                    return p;
                });
                var tasks = _host.Ui(() => WorkProgramStore.GetTasks(book));
                Assert.Equal(new[] { "Agree the balance", "Check the ledger" }, tasks.Select(t => t.Title));

                // Edit the first task in its editor and save it.
                _host.Ui(() => Invoke(pane, "EditSelectedTask", tasks[0]));
                // The edit form is found through Application.OpenForms because EditSelectedTask
                // keeps no handle that the test can read.
                Assert.True(_host.WaitFor(() => Application.OpenForms.OfType<AuditTaskEditForm>().Any(), 10000));
                _host.Ui(() =>
                {
                    var editor = Application.OpenForms.OfType<AuditTaskEditForm>().Single();
                    Private<TextBox>(editor, "_titleBox").Text = "Agree the closing balance";
                    // OK is called directly; if the editor stays open, the dialog texts the
                    // fixture recorded become the failure message.
                    Invoke(editor, "Ok_Click", null, EventArgs.Empty);
                });
                Assert.True(_host.WaitFor(() => !Application.OpenForms.OfType<AuditTaskEditForm>().Any(), 10000), string.Join("; ", _host.Messages));

                var reopened = _host.Ui(() =>
                {
                    // Saving, closing and reopening shows that the tasks, including the edited
                    // title, are kept in the workbook file.
                    book.SaveAs(path);
                    book.Close();
                    return _host.App.Workbooks.Open(path);
                });
                tasks = _host.Ui(() => WorkProgramStore.GetTasks(reopened));
                Assert.Equal(new[] { "Agree the closing balance", "Check the ledger" }, tasks.Select(t => t.Title));

                // A run goes through TaskRunnerService; without the ai feature ExcelAgentService refuses it.
                var outcome = _host.Ui(() => new TaskRunnerService().RunTaskAsync(viewer, reopened, tasks[0], null, CancellationToken.None));
                // The task is waited on from the test thread, leaving the UI thread free for the
                // run.
                Assert.True(outcome.Wait(30000));
                Assert.Equal(AuditTaskStatus.Failed, outcome.Result.Status);
                Assert.Equal("Your CysaFen license does not include AI or Personal AI.", outcome.Result.Message);
                // The stored task is polled because its Failed status may be written after the
                // outcome is returned.
                Assert.True(_host.WaitFor(() => WorkProgramStore.TryGetTask(reopened, tasks[0].TaskId, out var t) && t.Status == AuditTaskStatus.Failed, 5000));
            }
            finally { _host.Ui(() => host.Close()); }
        }

        [Fact]
        public void Connect_ChatGPT_runs_the_MCP_server_from_where_the_add_in_looks_and_refuses_without_mcp()
        {
            _host.ClearMessages();
            var settings = _host.Ui(() => { var f = new SettingsForm(); f.Show(); return f; });
            try
            {
                // BeginInvoke only posts the click, so this Ui call returns at once instead of
                // waiting behind the message box the handler shows.
                _host.Ui(() => settings.BeginInvoke(new Action(() => Invoke(settings, "ConnectChatGptButton_Click", null, EventArgs.Empty))));
                // The fixture records each dialog as title and text, and the timeout applies until
                // the licence message appears.
                Assert.True(_host.WaitFor(() => _host.Messages.Any(m => m.Contains("Your license must include MCP access.")), 10000), string.Join("; ", _host.Messages));
            }
            finally { _host.Ui(() => settings.Close()); }

            // Behind the licence check: the server's --connect-chatgpt, found next to the add-in.
            PlaceMcpServer();
            // ResolveExecutablePath returns null when no server is found where the add-in looks.
            string server = ChatGptConnectionService.ResolveExecutablePath();
            Assert.True(server != null, "Build CysaFen.Mcp; its output goes to MCP/ next to the add-in, launcher as CysaFen.Mcp.exe.");
            string codexHome = TestDocuments.NewFolder();
            // CODEX_HOME points at a fresh folder, so the config.toml checked below is the one
            // Connect wrote.
            Environment.SetEnvironmentVariable("CODEX_HOME", codexHome);
            Assert.Equal(ChatGptConnectionStatus.Connected, ChatGptConnectionService.Connect());
            // The config must name the resolved server path in quotes as its command.
            Assert.Contains("command = \"" + server + "\"", File.ReadAllText(Path.Combine(codexHome, "config.toml")));
        }

        // ---- helpers ----

        private static ResponsesApi.ResponsesApiStandIn StartApi()
        {
            // Start returns the started server, so the caller can dispose of it with using.
            var api = new ResponsesApi.ResponsesApiStandIn().Start();
            // OpenAiAgentSettings.Load reads these on every run.
            Environment.SetEnvironmentVariable("OPENAI_RESPONSES_URL", api.ResponsesUrl);
            Environment.SetEnvironmentVariable("OPENAI_API_KEY", "test-key");
            return api;
        }

        /// <summary>A new workbook with the documents imported through the viewer's own import
        /// (the path under the file dialog), text loaded.</summary>
        private (Excel.Workbook, ImageViewerControl) LoadDocuments(params string[] paths)
        {
            var (book, viewer) = _host.Ui(() =>
            {
                var wb = _host.App.Workbooks.Add();
                // The ribbon's viewer is reused, with true passed so that one exists.
                var v = _host.Ribbon.GetOrCreateImageViewer(true);
                // On failure, the import's own error text becomes the assertion message.
                Assert.True(v.ImportDocumentsHeadless(wb, paths, null, out _, out _, out _, out string error), error);
                return (wb, v);
            });
            // The document count is polled because the documents may reach the viewer after the
            // import call returns.
            Assert.True(_host.WaitFor(() => viewer.DocumentManager.Count >= paths.Length, 30000));
            return (book, viewer);
        }

        /// <summary>What ExcelAgentService does after its licence check: the client and the tool
        /// service take turns until the model stops calling tools.</summary>
        private ExcelAgentRunResult RunAgent(ImageViewerControl viewer, List<DocumentEntry> documents, string prompt,
            ExcelAgentSelectedRangeSnapshot range = null, AuditTaskTypeDefinition taskType = null)
        {
            // With no task type given, the "general" type sets the write and row-outcome options
            // and the system instructions.
            taskType = taskType ?? AuditTaskTypeRegistry.Resolve("general");
            var settings = OpenAiAgentSettings.Load();
            var client = new OpenAiResponsesClient();
            // The tool service is built on the UI thread because it works against the viewer and
            // the workbook.
            var tools = _host.Ui(() => new ExcelAgentToolService(viewer, documents, range, taskType.AllowExcelWrites, taskType.CaptureRowOutcomes));
            JsonArray definitions = ExcelAgentToolService.BuildToolDefinitions(taskType.AllowExcelWrites, taskType.CaptureRowOutcomes, range != null, false);
            // A single 40-second timeout covers the first request, every tool round and every
            // follow-up.
            var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(40));
            var response = client.CreateInitialResponseAsync(settings, taskType.BuildSystemInstructions("en", null, false), prompt, definitions, timeout.Token).GetAwaiter().GetResult();
            // The loop continues while the model returns function calls, and a round counter above
            // 19 fails the test instead of looping forever.
            for (int round = 0; response.FunctionCalls.Count > 0; round++)
            {
                Assert.True(round < 20, "too many tool rounds");
                var outputs = new JsonArray();
                foreach (var call in response.FunctionCalls)
                {
                    // Each tool call starts on the UI thread and its task is awaited here on the
                    // test thread.
                    string output = _host.Ui(() => tools.ExecuteToolAsync(call.Name, call.ArgumentsJson, timeout.Token)).GetAwaiter().GetResult();
                    // Each output echoes its call's call_id, which links the answer to the call in
                    // the next request.
                    outputs.Add(new JsonObject { ["type"] = "function_call_output", ["call_id"] = call.CallId, ["output"] = output });
                }
                // Each follow-up continues from the previous response id with the same tool
                // definitions.
                response = client.ContinueWithToolOutputsAsync(settings, response.ResponseId, outputs, definitions, timeout.Token).GetAwaiter().GetResult();
            }
            // The final text from the model goes into the run result along with what the tools
            // gathered.
            var result = tools.BuildRunResult(prompt, response.OutputText);
            result.TaskTypeKey = taskType.Key;
            return result;
        }

        /// <summary>Sets up, clicks a run button, and returns the status text the run leaves.</summary>
        private string RunAndRead(Control owner, string button, string status, Action setUp)
        {
            _host.Ui(() =>
            {
                // The status is cleared first so that the wait below only accepts text left by
                // this run.
                Private<Label>(owner, status).Text = "";
                setUp();
                // The handler is called by reflection with the button as sender.
                Invoke(owner, "RunButton_Click", Private<Button>(owner, button), EventArgs.Empty);
            });
            // A run is over once its button is enabled again and the status label holds text.
            Assert.True(_host.WaitFor(() => Private<Button>(owner, button).Enabled && Private<Label>(owner, status).Text.Length > 0, 15000));
            return _host.Ui(() => Private<Label>(owner, status).Text);
        }

        /// <summary>As the README's start does: the MCP server's build in MCP/ next to the add-in, its
        /// launcher named CysaFen.Mcp.exe, where ChatGptConnectionService looks.</summary>
        private static void PlaceMcpServer()
        {
            // CodeBase is a URI, so it is turned into a local path before its folder is taken.
            string addIn = Path.GetDirectoryName(new Uri(typeof(ThisAddIn).Assembly.CodeBase).LocalPath);
            string target = Path.Combine(addIn, "MCP");
            // The server's build output is looked for five folders above the add-in's folder,
            // under CysaFen.Mcp/bin/Debug/net10.0.
            string build = Path.GetFullPath(Path.Combine(addIn, "../../../../../CysaFen.Mcp/bin/Debug/net10.0"));
            // Nothing is copied when the launcher is already in place or when the build's launcher
            // is missing.
            if (File.Exists(Path.Combine(target, "CysaFen.Mcp.exe")) || !File.Exists(Path.Combine(build, "CysaFen.Mcp"))) return;
            foreach (string file in Directory.GetFiles(build, "*", SearchOption.AllDirectories))
            {
                // The path below the build folder is kept, so subfolders are copied in the same
                // layout.
                string copy = Path.Combine(target, file.Substring(build.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy, true);
            }
            // The build's extensionless launcher is copied again under the .exe name the add-in
            // looks for.
            File.Copy(Path.Combine(build, "CysaFen.Mcp"), Path.Combine(target, "CysaFen.Mcp.exe"), true);
        }

        /// <summary>
        /// Only non-public instance methods are found; a misspelt name leaves GetMethod null and
        /// fails with a NullReferenceException.
        /// </summary>
        private static object Invoke(object owner, string method, params object[] args) =>
            owner.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(owner, args);

        /// <summary>A model that never stops calling tools: the same call every round, or a new one each round.</summary>
        private sealed class LoopingApi : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();
            private int _requests;

            public LoopingApi(bool repeat)
            {
                // Binding port 0 lets the system choose a free port, which is released at once and
                // then used in the listener's prefix.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/v1/responses/";
                probe.Stop();
                // HttpListener only takes prefixes that end with a slash, which the URL above has.
                _listener.Prefixes.Add(Url);
                _listener.Start();
                Task.Run(async () =>
                {
                    while (_listener.IsListening)
                    {
                        HttpListenerContext context;
                        // Once the listener is closed, GetContextAsync throws and the loop ends.
                        try { context = await _listener.GetContextAsync(); } catch { return; }
                        // n counts the requests from 1, so Requests gives the number of responses
                        // served.
                        int n = Interlocked.Increment(ref _requests);
                        // In repeat mode every round asks for the same tool with the same empty
                        // arguments and only the call id changes; otherwise max_chars equals n, so
                        // no two batches match.
                        string call = repeat
                            ? "{\"type\":\"function_call\",\"call_id\":\"c" + n + "\",\"name\":\"list_document_pages\",\"arguments\":\"{}\"}"
                            : "{\"type\":\"function_call\",\"call_id\":\"c" + n + "\",\"name\":\"get_page_text\",\"arguments\":\"{\\\"page\\\":1,\\\"max_chars\\\":" + n + "}\"}";
                        byte[] body = System.Text.Encoding.UTF8.GetBytes("{\"id\":\"r" + n + "\",\"output\":[" + call + "]}");
                        context.Response.ContentType = "application/json";
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                });
            }

            public string Url { get; }
            public int Requests => _requests;
            /// <summary>
            /// Closing the listener ends the request loop through the exception it raises.
            /// </summary>
            public void Dispose() => _listener.Close();
        }

        /// <summary>
        /// Only non-public instance fields are found; a wrong name leaves GetField null and fails
        /// with a NullReferenceException.
        /// </summary>
        private static T Private<T>(object owner, string field) =>
            (T)owner.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
    }
}
