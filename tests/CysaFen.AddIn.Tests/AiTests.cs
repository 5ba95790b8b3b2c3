using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
        private readonly AddInFixture _host;
        public AiTests(AddInFixture host) { _host = host; }

        [Fact]
        public void AiExtract_form_extracts_the_defined_fields_from_a_loaded_document_into_the_sheet()
        {
            using (StartApi())
            {
                var (book, viewer) = LoadDocuments(TestDocuments.Pdf(Path.Combine(TestDocuments.NewFolder(), "invoice.pdf"),
                    new[] { "Invoice number: INV-2048", "Total: 1250.00" }));
                var form = _host.Ui(() =>
                {
                    var f = new AiExtractionForm(viewer.DocumentManager, viewer);
                    f.Show();
                    var fields = Private<DataGridView>(f, "_fieldGrid");
                    fields.Rows.Add("Invoice number", "", "text");
                    fields.Rows.Add("Total", "", "text");
                    Private<Button>(f, "_runButton").PerformClick();
                    return f;
                });
                try
                {
                    Assert.True(_host.WaitFor(() => Private<Button>(form, "_writeButton").Enabled, 30000),
                        _host.Ui(() => Private<Label>(form, "_statusLabel").Text));
                    _host.Ui(() =>
                    {
                        ((Excel.Worksheet)book.ActiveSheet).Range["B2"].Select();
                        Private<Button>(form, "_writeButton").PerformClick();
                        var sheet = (Excel.Worksheet)book.ActiveSheet;
                        Assert.Equal("Invoice number", sheet.Range["C2"].Value2);
                        Assert.Equal("INV-2048", sheet.Range["C3"].Value2);
                        Assert.Equal("1250.00", Convert.ToString(sheet.Range["D3"].Value2));
                        var evidence = Private<DataGridView>(form, "_resultGrid").Rows.Cast<DataGridViewRow>()
                            .Select(r => (AiExtractionFieldResult)r.Tag).ToList();
                        Assert.All(evidence, f => Assert.True(f.SourcePage == 1 && f.BoundingBox != null, f.FieldName));
                    });
                }
                finally { _host.Ui(() => form.Close()); }
            }
        }

        [Fact]
        public void ExcelAgent_proposals_over_the_selected_range_are_committed_into_the_cells_with_snips()
        {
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
                    sheet.Range["A1:B2"].Select();
                });
                var documents = _host.Ui(() => Enumerable.Range(0, viewer.DocumentManager.Count).Select(viewer.DocumentManager.GetDocument).ToList());
                ExcelAgentRunResult run = RunAgent(viewer, documents, "Fill row 2 from the documents.");
                var commit = _host.Ui(() => new ExcelAgentCommitService().Commit(viewer, run, book, true));
                _host.Ui(() =>
                {
                    var sheet = (Excel.Worksheet)book.ActiveSheet;
                    Assert.Equal("Jane Miller", Convert.ToString(sheet.Range["A2"].Value2));
                    Assert.Equal(9876.54, Convert.ToDouble(sheet.Range["B2"].Value2));
                });
                Assert.True(commit.SnipsCreated >= 2, string.Join("; ", commit.Messages));
            }
        }

        // ---- helpers ----

        private static ResponsesApi.ResponsesApiStandIn StartApi()
        {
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
                var v = _host.Ribbon.GetOrCreateImageViewer(true);
                Assert.True(v.ImportDocumentsHeadless(wb, paths, null, out _, out _, out _, out string error), error);
                return (wb, v);
            });
            Assert.True(_host.WaitFor(() => viewer.DocumentManager.Count >= paths.Length, 30000));
            return (book, viewer);
        }

        /// <summary>What ExcelAgentService does after its licence check: the client and the tool
        /// service take turns until the model stops calling tools.</summary>
        private ExcelAgentRunResult RunAgent(ImageViewerControl viewer, List<DocumentEntry> documents, string prompt,
            ExcelAgentSelectedRangeSnapshot range = null, AuditTaskTypeDefinition taskType = null)
        {
            taskType = taskType ?? AuditTaskTypeRegistry.Resolve("general");
            var settings = OpenAiAgentSettings.Load();
            var client = new OpenAiResponsesClient();
            var tools = _host.Ui(() => new ExcelAgentToolService(viewer, documents, range, taskType.AllowExcelWrites, taskType.CaptureRowOutcomes));
            JsonArray definitions = ExcelAgentToolService.BuildToolDefinitions(taskType.AllowExcelWrites, taskType.CaptureRowOutcomes, range != null, false);
            var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(40));
            var response = client.CreateInitialResponseAsync(settings, taskType.BuildSystemInstructions("en", null, false), prompt, definitions, timeout.Token).GetAwaiter().GetResult();
            for (int round = 0; response.FunctionCalls.Count > 0; round++)
            {
                Assert.True(round < 20, "too many tool rounds");
                var outputs = new JsonArray();
                foreach (var call in response.FunctionCalls)
                {
                    string output = _host.Ui(() => tools.ExecuteToolAsync(call.Name, call.ArgumentsJson, timeout.Token)).GetAwaiter().GetResult();
                    outputs.Add(new JsonObject { ["type"] = "function_call_output", ["call_id"] = call.CallId, ["output"] = output });
                }
                response = client.ContinueWithToolOutputsAsync(settings, response.ResponseId, outputs, definitions, timeout.Token).GetAwaiter().GetResult();
            }
            var result = tools.BuildRunResult(prompt, response.OutputText);
            result.TaskTypeKey = taskType.Key;
            return result;
        }

        private static T Private<T>(object owner, string field) =>
            (T)owner.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
    }
}
