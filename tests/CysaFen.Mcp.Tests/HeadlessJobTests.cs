/*
 * Calls McpToolHandlers directly against a headless workbook target that TestFiles builds for each
 * test. Each test checks the outcome in the handlers' JSON (read through Json), or by reopening
 * the .xlsx with the Open XML SDK or HeadlessWorkbookStore. Several tests first call PrepareRun,
 * which upserts a task over Sheet1!A1:C3 and freezes it into a run. The proposal handlers record
 * against that run and task, and CommitAgentRun turns the recorded proposals into cell values,
 * highlights and a defined name. The rest exercises document loading and pack folders, run status
 * changes, range reads, text and layout extraction, completeness reports, overwrite permissions
 * and the exception types thrown for bad arguments.
 */
using System.Text.Json;
using System.Xml.Linq;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using CysaFen.Core;
using static CysaFen.Mcp.Tests.TestFiles;

namespace CysaFen.Mcp.Tests;

/// <summary>Each headless job, called as the call-tool filter's next reaches it, on a workbook the test makes.</summary>
public sealed class HeadlessJobTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets its own TestFiles and
    /// hands it back through Dispose.
    /// </summary>
    private readonly TestFiles _files = new();

    public void Dispose() => _files.Dispose();

    private async Task<(string Run, string Task)> PrepareRun(bool allowFormula = false, bool allowHuman = false)
    {
        // The two allow flags are stored on the task; the overwrite test below depends on them
        // reaching the commit.
        var task = Json(await McpToolHandlers.UpsertTask(_files.Target, title: "Invoices", worksheet_name: "Sheet1", range_address: "A1:C3",
            allow_formula_correction: allowFormula, allow_human_authored_changes: allowHuman)).GetProperty("task").GetProperty("TaskId").GetString()!;
        // A new request id each time yields a new run; reusing an id returns the earlier run, as
        // PrepareAgentRun_FreezesTheTasks shows.
        var run = Json(await McpToolHandlers.PrepareAgentRun(_files.Target, Guid.NewGuid().ToString("N"), [task]));
        return (run.GetProperty("run").GetProperty("RunId").GetString()!, task);
    }

    private Task LoadPdf() => McpToolHandlers.LoadDocuments(_files.Target, [_files.Pdf]);

    [Fact]
    public async Task LoadDocuments_EmbedsSourcesInHiddenSheets()
    {
        await McpToolHandlers.LoadDocuments(_files.Target, [_files.Pdf, _files.Png]);

        using var document = SpreadsheetDocument.Open(_files.Workbook, false);
        var sheets = document.WorkbookPart!.Workbook!.Sheets!.Elements<Sheet>().ToDictionary(sheet => sheet.Name!.Value!);
        // Loaded sources go into the hidden sheets _embedded_sources and _embedded_payloads, and
        // with two documents and no pack argument no Audit.cysafen-pack folder appears.
        Assert.Equal(SheetStateValues.Hidden, sheets["_embedded_sources"].State!.Value);
        Assert.Equal(SheetStateValues.Hidden, sheets["_embedded_payloads"].State!.Value);
        Assert.False(Directory.Exists(Path.Combine(_files.Folder, "Audit.cysafen-pack")));
    }

    [Fact]
    public async Task LoadDocuments_CopiesToPackFolderWhenAsked()
    {
        var pack = Path.Combine(_files.Folder, "pack");
        // A file holding the PNG's bytes but named invoice.pdf, the same name as the fixture PDF,
        // in a different folder.
        var other = Path.Combine(Directory.CreateDirectory(Path.Combine(_files.Folder, "other")).FullName, "invoice.pdf");
        File.WriteAllBytes(other, File.ReadAllBytes(_files.Png));
        await McpToolHandlers.LoadDocuments(_files.Target, [_files.Pdf, other], pack);

        // The first file keeps its name in the pack and its bytes are copied unchanged.
        Assert.Equal(File.ReadAllBytes(_files.Pdf), File.ReadAllBytes(Path.Combine(pack, "invoice.pdf")));
        var result = Json(await McpToolHandlers.ListDocuments(_files.Target));
        Assert.True(result.GetProperty("pack_mode").GetBoolean());
        // A same-named file from another folder gets its own copy, and its record points at it.
        var second = result.GetProperty("documents")[1].GetProperty("OriginalPath").GetString()!;
        // The second record's OriginalPath must point at a copy holding the PNG bytes, so the two
        // same-named files did not overwrite each other.
        Assert.Equal(File.ReadAllBytes(other), File.ReadAllBytes(second));
    }

    [Fact]
    public async Task LoadDocuments_TwentyDocumentsGoToThePackBesideTheWorkbook()
    {
        // Twenty copies of the PNG named scan1.png to scan20.png.
        var paths = Enumerable.Range(1, 20).Select(i => Path.Combine(_files.Folder, $"scan{i}.png")).ToArray();
        foreach (var path in paths) File.Copy(_files.Png, path);

        await McpToolHandlers.LoadDocuments(_files.Target, paths);

        // No pack folder is passed, yet all twenty land in Audit.cysafen-pack beside the workbook,
        // unlike the two-document load above.
        Assert.Equal(20, Directory.GetFiles(Path.Combine(_files.Folder, "Audit.cysafen-pack")).Length);
    }

    [Fact]
    public async Task ListDocuments_ListsLoadedSources()
    {
        await McpToolHandlers.LoadDocuments(_files.Target, [_files.Pdf, _files.Png]);

        var result = Json(await McpToolHandlers.ListDocuments(_files.Target));
        // Records keep the load order and their original paths; pack_mode stays false when no pack
        // folder was asked for.
        Assert.Equal([_files.Pdf, _files.Png], result.GetProperty("documents").EnumerateArray().Select(item => item.GetProperty("OriginalPath").GetString()));
        Assert.False(result.GetProperty("pack_mode").GetBoolean());
    }

    [Fact]
    public async Task ListTaskTypes_GivesTheBuiltInListWithoutAHost()
    {
        // Takes no target at all: the list is built in.
        var types = Json(await McpToolHandlers.ListTaskTypes()).GetProperty("task_types");
        Assert.Contains(types.EnumerateArray(), item => item.GetString() == "three_way_match");
    }

    [Fact]
    public async Task UpsertTask_ThenListTasks()
    {
        await McpToolHandlers.UpsertTask(_files.Target, task_id: "t1", task_type: "voucher_test", title: "Vouch", worksheet_name: "Sheet1", range_address: "A1:B2");
        // "T1" reaches the task saved as "t1", so ids match case-insensitively. Only the title is
        // replaced, and the task type given earlier is kept.
        await McpToolHandlers.UpsertTask(_files.Target, task_id: "T1", title: "Vouch again");

        var task = Assert.Single(Json(await McpToolHandlers.ListTasks(_files.Target)).GetProperty("tasks").EnumerateArray());
        Assert.Equal("Vouch again", task.GetProperty("Title").GetString());
        Assert.Equal("voucher_test", task.GetProperty("TaskType").GetString());
    }

    [Fact]
    public async Task PrepareAgentRun_FreezesTheTasks()
    {
        var (_, task) = await PrepareRun();
        // No task ids are passed, so the run takes the existing task; the retry with the same
        // request id must return the same RunId.
        var again = Json(await McpToolHandlers.PrepareAgentRun(_files.Target, "req-1"));
        var retry = Json(await McpToolHandlers.PrepareAgentRun(_files.Target, "req-1"));

        Assert.Equal([task], again.GetProperty("run").GetProperty("TaskIds").EnumerateArray().Select(item => item.GetString()));
        Assert.Equal(again.GetProperty("run").GetProperty("RunId").GetString(), retry.GetProperty("run").GetProperty("RunId").GetString());
    }

    [Fact]
    public async Task GetAgentRun_ReadsTheRunAndRefusesAnUnknownOne()
    {
        var (run, _) = await PrepareRun();

        Assert.Equal("Prepared", Json(await McpToolHandlers.GetAgentRun(_files.Target, run)).GetProperty("Status").GetString());
        // A run id that was never prepared throws InvalidOperationException rather than returning
        // an empty run.
        await Assert.ThrowsAsync<InvalidOperationException>(() => McpToolHandlers.GetAgentRun(_files.Target, "missing"));
    }

    [Fact]
    public async Task PassResumeAndCancel_MarkTheRunResearchingResumedAndCancelled()
    {
        var (run, task) = await PrepareRun();
        async Task<string?> Status() => Json(await McpToolHandlers.GetAgentRun(_files.Target, run)).GetProperty("Status").GetString();

        // Each call changes the stored status: a research pass gives Researching, resume gives
        // Resumed, cancel gives Cancelled.
        await McpToolHandlers.AdvanceResearchPass(_files.Target, run, task);
        Assert.Equal("Researching", await Status());
        await McpToolHandlers.ResumeAgentRun(_files.Target, run);
        Assert.Equal("Resumed", await Status());
        await McpToolHandlers.CancelAgentRun(_files.Target, run);
        Assert.Equal("Cancelled", await Status());
    }

    [Fact]
    public async Task ReadRange_ReadsHeadersAndRows()
    {
        // The lower-case sheet name and absolute address are accepted, and "r" and "t" are ids no
        // run holds. Row 1 becomes headers, so the first data row reports sheet row 2 and its
        // values are returned as text.
        var range = Json(await McpToolHandlers.ReadRange(_files.Target, "r", "t", "sheet1", "$A$1:$B$3"));

        Assert.Equal(["Invoice", "Amount"], range.GetProperty("headers").EnumerateArray().Select(item => item.GetString()));
        var rows = range.GetProperty("rows").EnumerateArray().ToArray();
        Assert.Equal(2, rows[0].GetProperty("sheet_row_number").GetInt32());
        Assert.Equal("1234.56", rows[0].GetProperty("cells")[1].GetProperty("value").GetString());
    }

    [Fact]
    public async Task ReadSelectedRange_ReadsTheTaskRange()
    {
        var (run, task) = await PrepareRun();
        var result = Json(await McpToolHandlers.ReadSelectedRange(_files.Target, run, task));
        // Reads the task's own range, A1:C3, without being given an address.
        Assert.Equal("A1:C3", result.GetProperty("range").GetProperty("range_address").GetString());
        Assert.Equal("INV-1", result.GetProperty("range").GetProperty("rows")[0].GetProperty("cells")[0].GetProperty("value").GetString());
    }

    [Fact]
    public async Task ListLoadedDocuments_ListsTheWorkbookDocuments()
    {
        await LoadPdf();
        var documents = Json(await McpToolHandlers.ListLoadedDocuments(_files.Target, "r", "t")).GetProperty("documents");
        // Without a pack folder the working path is the original file path.
        Assert.Equal(_files.Pdf, Assert.Single(documents.EnumerateArray()).GetProperty("WorkingPath").GetString());
    }

    [Fact]
    public async Task PreparseDocument_GivesWordsWithBoxes()
    {
        await LoadPdf();
        // Returns synchronously: the result is passed to Json without an await.
        var layout = Json(McpToolHandlers.PreparseDocument(_files.Target, _files.Pdf)).GetProperty("layout");

        Assert.Equal(4, layout.GetProperty("totalWords").GetInt32());
        var word = layout.GetProperty("words")[0];
        Assert.Equal("Invoice", word.GetProperty("text").GetString());
        Assert.True(word.GetProperty("box").GetProperty("width").GetInt32() > 0);
    }

    [Fact]
    public async Task GetDocumentText_ReadsThePdfText()
    {
        await LoadPdf();
        var text = Json(await McpToolHandlers.GetDocumentText(_files.Target, "r", "t", _files.Pdf)).GetProperty("text").GetString();
        Assert.Contains("total 1234.56", text);
    }

    [Fact]
    public async Task FindCandidateMatches_FindsTheAmountWithABox()
    {
        await LoadPdf();
        // The query is looked for across loaded documents; the single hit must come from the
        // fixture PDF, with Sheet1!B2 as its target cell.
        var result = Json(await McpToolHandlers.FindCandidateMatches(_files.Target, "r", "t", ["1234.56"], "Sheet1", "B2"));
        var match = Assert.Single(result.GetProperty("candidate_matches").EnumerateArray());
        Assert.Equal(_files.Pdf, match.GetProperty("document_path").GetString());
    }

    [Fact]
    public async Task Proposals_AreRecordedOnTheRunTask()
    {
        var (run, task) = await PrepareRun();
        await McpToolHandlers.ProposeExcelWrite(_files.Target, run, task, "Sheet1", "D2", "ok");
        await McpToolHandlers.ProposeSnip(_files.Target, run, task, _files.Pdf, 1, new SnipBoundingBoxInput { x = 10, y = 20, width = 30, height = 40 }, "Sheet1", "D2");
        await McpToolHandlers.ProposeRowOutcome(_files.Target, run, task, 2, "matched", "Amounts agree");

        // Proposals are kept as XML in an element named proposalJson; wrapping the value in <r>
        // makes several top-level proposal elements parse as one document.
        var proposals = new HeadlessWorkbookStore().Read(_files.Workbook, state => state.Document.Descendants().First(item => item.Name.LocalName == "proposalJson").Value);
        var tools = XElement.Parse("<r>" + proposals + "</r>").Descendants().Where(item => item.Name.LocalName == "proposal").Select(item => (string?)item.Attribute("tool"));
        // Each proposal records its tool name, in the order the calls were made.
        Assert.Equal(["propose_excel_write", "propose_snip", "propose_row_outcome"], tools);
    }

    [Fact]
    public async Task CommitAgentRun_WritesCellsAndSnipsThatTheWorkbookReopensWith()
    {
        var (run, task) = await PrepareRun();
        // "1,234.56" is written as "1234.56": the thousands separator does not survive the commit.
        await McpToolHandlers.ProposeExcelWrite(_files.Target, run, task, "Sheet1", "D2", "1,234.56");
        // Row 3 already holds a B3 cell, so the new A3 cell has to be inserted ahead of it.
        await McpToolHandlers.ProposeExcelWrite(_files.Target, run, task, "Sheet1", "A3", "total");
        await McpToolHandlers.ProposeSnip(_files.Target, run, task, _files.Pdf, 1, new SnipBoundingBoxInput { x = 10, y = 20, width = 30, height = 40 }, "Sheet1", "D2");

        var commit = Json(await McpToolHandlers.CommitAgentRun(_files.Target, run)).GetProperty("commit_result");

        Assert.Equal(2, commit.GetProperty("CellsWritten").GetInt32());
        Assert.Equal("1234.56", CellText(_files.Workbook, "D2"));
        using (var reopened = SpreadsheetDocument.Open(_files.Workbook, false))
        {
            // A cell written before an existing one in its row goes in column order.
            var row3 = reopened.WorkbookPart!.WorksheetParts.First().Worksheet.Descendants<Row>().Single(row => row.RowIndex!.Value == 3);
            Assert.Equal(["A3", "B3"], row3.Elements<Cell>().Select(cell => cell.CellReference!.Value));
        }
        // With no snip type passed, the stored highlight carries snipEndpoint "text".
        var highlight = new HeadlessWorkbookStore().Read(_files.Workbook, state => state.Document.Descendants().Single(item => item.Name.LocalName == "highlight"));
        Assert.Equal("text", (string?)highlight.Attribute("snipEndpoint"));
        using var document = SpreadsheetDocument.Open(_files.Workbook, false);
        // The commit adds exactly one defined name, and it points at the snipped cell D2.
        var name = Assert.Single(document.WorkbookPart!.Workbook!.DefinedNames!.Elements<DefinedName>());
        Assert.Equal("'Sheet1'!$D$2", name.Text);
        Assert.Equal("Committed", Json(await McpToolHandlers.GetAgentRun(_files.Target, run)).GetProperty("Status").GetString());
    }

    [Fact]
    public async Task InspectCompleteness_ReportsBlankRequiredCellsAndTheirEvidence()
    {
        var (run, task) = await PrepareRun();
        await McpToolHandlers.ProposeSnip(_files.Target, run, task, _files.Pdf, 1, new SnipBoundingBoxInput { x = 10, y = 20, width = 30, height = 40 }, "Sheet1", "B2");
        await McpToolHandlers.CommitAgentRun(_files.Target, run);

        // Required cells come in three forms, lower-case absolute, plain and sheet-qualified, and
        // are reported as plain addresses. E3 and E4 are blank, and B2 has a value plus the
        // committed snip as evidence, which gives required 3, blank 2, evidenced 1.
        var report = Json(await McpToolHandlers.InspectCompleteness(_files.Target, "Sheet1", "A1:C3", ["$b$2", "E3", "Sheet1!E4"]));
        Assert.Equal(["E3", "E4"], report.GetProperty("blank_cells").EnumerateArray().Select(item => item.GetString()));
        var evidence = Assert.Single(report.GetProperty("evidence_report").EnumerateArray());
        Assert.Equal(("B2", _files.Pdf), (evidence.GetProperty("cell_address").GetString(), evidence.GetProperty("document_path").GetString()));
        Assert.Equal("""{"required":3,"blank":2,"evidenced":1}""", report.GetProperty("coverage").GetRawText());
        // Without required cells, every data cell of the range is required.
        Assert.Equal(["A3"], Json(await McpToolHandlers.InspectCompleteness(_files.Target, "Sheet1", "A1:A3")).GetProperty("blank_cells").EnumerateArray().Select(item => item.GetString()));
    }

    [Fact]
    public async Task CommitAgentRun_OverwritesHandEnteredAndFormulaCellsOnlyWhenTheTaskAllows()
    {
        // Both flags default to false, so both proposed writes must be skipped and C2 keeps its
        // hand-entered text.
        var (denied, deniedTask) = await PrepareRun();
        await McpToolHandlers.ProposeExcelWrite(_files.Target, denied, deniedTask, "Sheet1", "C2", "agent");
        await McpToolHandlers.ProposeExcelWrite(_files.Target, denied, deniedTask, "Sheet1", "B3", "=B2*2");
        var refused = Json(await McpToolHandlers.CommitAgentRun(_files.Target, denied)).GetProperty("commit_result");
        Assert.Equal(2, refused.GetProperty("SkippedTargets").GetInt32());
        Assert.Equal("checked by hand", CellText(_files.Workbook, "C2"));

        // Both flags on, a fresh run makes the same proposals and both are written.
        var (allowed, allowedTask) = await PrepareRun(allowFormula: true, allowHuman: true);
        await McpToolHandlers.ProposeExcelWrite(_files.Target, allowed, allowedTask, "Sheet1", "C2", "agent");
        await McpToolHandlers.ProposeExcelWrite(_files.Target, allowed, allowedTask, "Sheet1", "B3", "=B2*2");
        Assert.Equal(2, Json(await McpToolHandlers.CommitAgentRun(_files.Target, allowed)).GetProperty("commit_result").GetProperty("CellsWritten").GetInt32());
        Assert.Equal("agent", CellText(_files.Workbook, "C2"));
    }

    [Fact]
    public async Task WrongArguments_GetTheCodesOwnErrors()
    {
        // Headless without a path and an empty path list raise ArgumentException. A missing sheet
        // raises InvalidOperationException and a missing file FileNotFoundException. A live target
        // with no reachable host raises LiveHostUnavailableException carrying the code
        // "live_host_unavailable".
        await Assert.ThrowsAsync<ArgumentException>(() => McpToolHandlers.ListTasks(new WorkbookTargetInput { Kind = "headless" }));
        await Assert.ThrowsAsync<InvalidOperationException>(() => McpToolHandlers.ReadRange(_files.Target, "r", "t", "Missing", "A1:B2"));
        await Assert.ThrowsAsync<ArgumentException>(() => McpToolHandlers.LoadDocuments(_files.Target, []));
        await Assert.ThrowsAsync<FileNotFoundException>(() => McpToolHandlers.ListTasks(new WorkbookTargetInput { Kind = "headless", Path = Path.Combine(_files.Folder, "none.xlsx") }));
        var live = await Assert.ThrowsAsync<LiveHostUnavailableException>(() => McpToolHandlers.ListTasks(new WorkbookTargetInput { Kind = "live", ExcelInstanceId = "999999", WorkbookId = "w" }));
        Assert.Equal("live_host_unavailable", live.Code);
    }
}
