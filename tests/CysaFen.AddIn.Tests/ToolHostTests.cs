/*
 * Drives the add-in's HTTP tool host from the test thread, the way an outside client would. It
 * reads the connection file named after this process for the base URL and token, then builds and
 * saves a workbook with one invoice row next to a generated one-page PDF. Through the host it
 * loads the PDF, creates a task over A1:C2, prepares an agent run, finds the amount and proposes a
 * write and a snip for C2. It then restarts the host by reflection and rereads the connection
 * file, resumes the run and commits. The commit is checked both in the counts it returns and in
 * Excel: C2 holds the value and is linked, and the viewer's document has one highlight. A wrong
 * bearer token must be refused with 401.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using ExcelAddIn1;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace CysaFen.AddIn.Tests
{
    /// <summary>The running add-in's tool host, driven over HTTP the way the MCP server's LiveBridgeClient
    /// calls it (the connection file of this process, the token as a bearer header, JSON bodies).</summary>
    [Collection("AddIn")]
    public class ToolHostTests
    {
        private readonly AddInFixture _host;
        public ToolHostTests(AddInFixture host) { _host = host; }

        [Fact]
        public void Mcp_live_run_reads_proposes_and_commits_into_the_open_workbook_and_refuses_a_wrong_token()
        {
            // The add-in is loaded in this process, so the file it writes carries this process's
            // id.
            var file = JsonNode.Parse(File.ReadAllText(Path.Combine(Path.GetTempPath(), "cysafen-tool-host-" + Process.GetCurrentProcess().Id + ".json")));
            string folder = TestDocuments.NewFolder();
            string pdf = TestDocuments.Pdf(Path.Combine(folder, "invoice.pdf"), new[] { "Invoice INV-100", "Total 1250.00" });
            var book = _host.Ui(() =>
            {
                var b = _host.App.Workbooks.Add();
                var sheet = (Excel.Worksheet)b.ActiveSheet;
                sheet.Range["A1"].Value2 = "Invoice"; sheet.Range["B1"].Value2 = "Amount"; sheet.Range["C1"].Value2 = "Result";
                sheet.Range["A2"].Value2 = "INV-100"; sheet.Range["B2"].Value2 = "1250.00";
                b.SaveAs(Path.Combine(folder, "book.xlsx"));
                return b;
            });
            // Each request body gets this key as work_id, which is how the host picks the
            // workbook.
            string workId = _host.Ui(() => CysaFenCellLinkService.GetWorkbookKey(book));
            string sheetName = _host.Ui(() => ((Excel.Worksheet)book.ActiveSheet).Name);
            using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) })
            {
                (int Status, JsonNode Reply) Call(string path, JsonObject body, string token = null)
                {
                    // Reads the captured variable file on every call, so once file is reassigned
                    // after the restart, later calls use the new URL and token.
                    var request = new HttpRequestMessage(HttpMethod.Post, (string)file["baseUrl"] + path);
                    request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token ?? (string)file["token"]);
                    body["work_id"] = workId;
                    request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
                    // Sent from the test thread, outside Ui, and waited on synchronously; the
                    // reply body is parsed whatever the status, so error replies can be inspected.
                    using (var response = http.SendAsync(request).GetAwaiter().GetResult())
                        return ((int)response.StatusCode, JsonNode.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult()));
                }
                JsonNode Ok(string path, JsonObject body)
                {
                    var (status, reply) = Call(path, body);
                    // The reply text goes into the failure message, so a refused call shows the
                    // host's error.
                    Assert.True(status == 200, path + ": " + reply.ToJsonString());
                    return reply;
                }

                Ok("/v1/documents/load", new JsonObject { ["paths"] = new JsonArray(pdf) });
                // The task id comes from the reply's task object and is reused in every tool URL
                // below.
                string task = (string)Ok("/v1/tasks/upsert", new JsonObject { ["task_type"] = "fs_tieout", ["worksheet_name"] = sheetName, ["range_address"] = "A1:C2" })["task"]["task_id"];
                // A fresh request_id for each test run; the 32-digit "N" format has no dashes.
                string run = (string)Ok("/v1/agent-runs", new JsonObject { ["request_id"] = Guid.NewGuid().ToString("N"), ["task_ids"] = new JsonArray(task) })["run_id"];
                JsonNode Tool(string name, JsonObject arguments) => Ok("/v1/agent-runs/" + run + "/tasks/" + task + "/tools/" + name, new JsonObject { ["arguments"] = arguments });

                // The test PDF has a single page, so the first candidate must be on page 1.
                var match = Tool("find_candidate_matches", new JsonObject { ["queries"] = new JsonArray("1250.00"), ["worksheet_name"] = sheetName, ["cell_address"] = "C2" })["result"][0];
                Assert.Equal(1, (int)match["page"]);
                Tool("propose_excel_write", new JsonObject
                {
                    ["worksheet_name"] = sheetName, ["cell_address"] = "C2", ["value"] = "1250.00", ["reason"] = "invoice total",
                    ["source_document_path"] = pdf, ["source_page"] = 1, ["confidence"] = 0.9, ["disposition"] = "confirmed", ["evidence_coverage"] = "direct"
                });
                Tool("propose_snip", new JsonObject
                {
                    ["document_path"] = pdf, ["page"] = 1, ["bbox"] = match["bbox"].DeepClone(), ["worksheet_name"] = sheetName, ["cell_address"] = "C2",
                    ["matched_text"] = "1250.00", ["snip_type"] = "text", ["confidence"] = 0.9
                });
                // Excel restarts: a new tool host rebuilds the run from the manifest the workbook keeps,
                // and the resumed run commits the proposals made before.
                _host.Ui(() => typeof(ThisAddIn).GetMethod("TryStartToolHost", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(_host.AddIn, null));
                // The restarted host rewrites the connection file, so it is read again before the
                // next request.
                file = JsonNode.Parse(File.ReadAllText(Path.Combine(Path.GetTempPath(), "cysafen-tool-host-" + Process.GetCurrentProcess().Id + ".json")));
                Ok("/v1/agent-runs/" + run + "/resume", new JsonObject());
                // The commit reply is read under commit_result; one cell write and one snip were
                // proposed, so exactly one of each must be reported.
                var commit = Ok("/v1/agent-runs/" + run + "/commit", new JsonObject { ["summary"] = "tied out" })["commit_result"];
                Assert.Equal(1, (int)commit["cells_written"]);
                Assert.Equal(1, (int)commit["snips_created"]);
                _host.Ui(() =>
                {
                    var cell = ((Excel.Worksheet)book.Worksheets[sheetName]).Range["C2"];
                    // Value2 is compared as text, so the committed value must arrive as the string
                    // "1250.00".
                    Assert.Equal("1250.00", Convert.ToString(cell.Value2));
                    Assert.True(CysaFenCellLinkService.Instance.TryGetByCell(cell, out _));
                    // createIfMissing false: the commit must already have opened a viewer; if it
                    // has not, viewer is null and the next line fails.
                    var viewer = _host.AddIn.TryGetActiveViewerForToolHost(createIfMissing: false);
                    var document = Enumerable.Range(0, viewer.DocumentManager.Count).Select(viewer.DocumentManager.GetDocument).Single(d => d.OriginalPath == pdf);
                    Assert.Single(document.Highlights);
                });

                // Call still adds work_id; only the token differs from an accepted request.
                var (refused, error) = Call("/v1/tasks/upsert", new JsonObject { ["title"] = "x" }, "wrong-token");
                Assert.Equal(401, refused);
                Assert.Equal("A valid bearer token is required.", (string)error["error"]);
            }
        }
    }
}
