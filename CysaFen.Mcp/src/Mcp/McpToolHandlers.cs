/*
 * Exposes MCP tools over CysaFen workbook state, and each tool resolves its target and takes one
 * of two paths. The live path forwards a JSON request to a running host through Live.CallAsync and
 * usually merges a receipt into the reply. The headless path reads or changes the saved workbook
 * file through the shared Headless store, reader, commit service and text extractor. Receipt
 * builds each receipt and appends it to the process-wide receipt log. Headless document loading
 * either copies sources into a pack folder beside the workbook or embeds their bytes as Base64
 * chunks in two hidden sheets.
 */
using System.ComponentModel;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using ModelContextProtocol.Server;
using CysaFen.Core;

namespace CysaFen.Mcp;

/// <summary>
/// Every tool is a static method, and the services below are created once per process and shared by
/// every call.
/// </summary>
[McpServerToolType]
public static class McpToolHandlers
{
    /// <summary>
    /// The headless store is used for every Read, Mutate and MutatePackage in this class, and
    /// HeadlessCommit is built over this same instance.
    /// </summary>
    private static readonly HeadlessWorkbookStore Headless = new();
    private static readonly LiveConnectionDiscovery Discovery = new();
    /// <summary>
    /// The live client is built over the same Discovery instance that ListWorkbooks and
    /// ListTaskTypes use to pick a connection.
    /// </summary>
    private static readonly LiveBridgeClient Live = new(Discovery);
    /// <summary>
    /// Every receipt object built by Receipt is appended here before it is returned.
    /// </summary>
    private static readonly ReceiptLogger Receipts = new();
    private static readonly HeadlessWorkbookReader HeadlessReader = new();
    private static readonly HeadlessCommitService HeadlessCommit = new(Headless);
    private static readonly HeadlessDocumentTextExtractor TextExtractor = new();

    /// <summary>
    /// Returns a fixed object without touching any workbook or live host.
    /// </summary>
    [McpServerTool(Name = "cysafen_health", ReadOnly = true, Destructive = false, Idempotent = true), Description("Inspect the local CysaFen MCP server version and license activation requirements.")]
    public static object Health() => new
    {
        ok = true,
        service = "cysafen",
        version = "4.2.0",
        modes = new[] { "headless", "live" },
        license = new
        {
            storage = "mcp",
            note = "Activate your CysaFen license in Excel. No license key is needed in prompts."
        }
    };

    /// <summary>
    /// The tool list comes from McpToolCatalog.Names, so it follows that catalog rather than the
    /// attributes in this class.
    /// </summary>
    [McpServerTool(Name = "cysafen_capabilities", ReadOnly = true, Destructive = false, Idempotent = true), Description("List CysaFen MCP tools, target modes, workbook formats, and restrictions.")]
    public static object Capabilities() => new
    {
        service = "cysafen",
        version = "4.2.0",
        target_modes = new[] { "headless", "live" },
        workbook_formats = new[] { ".xlsx", ".xlsm" },
        document_import_modes = new[] { "headless" },
        starts_excel = false,
        general_spreadsheet_editing = false,
        spreadsheet_editing = "Use the agent's normal workbook tools.",
        license = new
        {
            storage = "mcp",
            note = "Activate your CysaFen license in Excel."
        },
        tools = McpToolCatalog.Names
    };

    [McpServerTool(Name = "cysafen_list_workbooks", ReadOnly = true, Destructive = false, Idempotent = true), Description("List workbooks discovered through an existing live CysaFen host. This never starts Excel.")]
    public static async Task<object> ListWorkbooks(string? excel_instance_id = null)
    {
        // Which host is chosen when excel_instance_id is null is decided by Discovery.Select, not
        // here.
        var connection = Discovery.Select(excel_instance_id);
        return await Live.CallAsync(connection, HttpMethod.Get, "/v1/workbooks").ConfigureAwait(false);
    }

    [McpServerTool(Name = "cysafen_save_workbook", ReadOnly = false, Destructive = true, Idempotent = true), Description("Save the explicitly selected live workbook. Headless mutations are already durable and return saved=true.")]
    public static async Task<object> SaveWorkbook(WorkbookTargetInput target, string? run_id = null)
    {
        // The headless branch writes nothing, because the receipt it returns reports saved_now as
        // true for every headless target.
        var resolved = target.ToCoreTarget();
        if (resolved.Kind == WorkbookTargetKind.Live)
        {
            var payload = await Live.CallAsync(resolved, HttpMethod.Post, "/v1/workbooks/save", new { work_id = resolved.WorkbookId, run_id })
                .ConfigureAwait(false);
            // AddReceipt merges the receipt into the host's JSON reply when the reply is an
            // object.
            return AddReceipt(payload, Receipt("cysafen_save_workbook", resolved));
        }
        return Receipt("cysafen_save_workbook", resolved);
    }

    [McpServerTool(Name = "cysafen_inspect_completeness", ReadOnly = true, Destructive = false, Idempotent = true), Description("Report blank required cells and CysaFen evidence coverage without writing to Excel.")]
    public static async Task<object> InspectCompleteness(WorkbookTargetInput target, string worksheet_name, string address, string[]? required_cells = null)
    {
        // Live targets have the host do the whole check. Headless targets compute blanks and
        // evidence locally from the file and the stored highlights.
        var resolved = target.ToCoreTarget();
        if (resolved.Kind == WorkbookTargetKind.Live)
            return await Live.CallAsync(resolved, HttpMethod.Post, "/v1/range/read", new { work_id = resolved.WorkbookId, worksheet_name, address, required_cells }).ConfigureAwait(false);
        // As the live host does: without required_cells every data cell of the range (below its
        // header row) is required, and a required cell outside the range is read on its own.
        var range = HeadlessReader.ReadRange(resolved.Path, worksheet_name, address);
        // This map omits the header row, so a required cell in that row is not found here and
        // falls through to a single-cell read.
        var values = RangeValues(range);
        // Addresses are normalized and empty entries dropped, so "Sheet1!$b$4" becomes "B4".
        // Duplicates are kept, and a cell listed twice is counted twice in coverage.
        var required = (required_cells ?? []).Select(NormalizeAddress).Where(cell => cell.Length > 0).ToList();
        if (required.Count == 0) required = values.Keys.ToList();
        // A null or whitespace value counts as blank, and so does a cell for which the single-cell
        // read yields no value.
        var blank = required.Where(cell => string.IsNullOrWhiteSpace(values.TryGetValue(cell, out var value)
            ? value : RangeValues(HeadlessReader.ReadRange(resolved.Path, worksheet_name, cell)).Values.FirstOrDefault())).ToList();
        // The evidence is the snips stored for these cells; where two share a cell the later one
        // counts, as in the add-in's cell links.
        var links = Headless.Read(resolved.Path, state => state.Document.Descendants(XName.Get("highlight", CysaFenWorkbookState.XmlNamespace))
            .Where(item => !string.IsNullOrWhiteSpace((string?)item.Attribute("snipId")) && string.Equals(((string?)item.Attribute("worksheetName"))?.Trim(), worksheet_name.Trim(), StringComparison.OrdinalIgnoreCase))
            .GroupBy(item => NormalizeAddress((string?)item.Attribute("cellAddress"))).ToDictionary(group => group.Key, group => group.Last()));
        // Evidence is listed in the order of required, one item per required cell that has a link.
        // A highlight with no page attribute makes the int cast throw.
        var evidence = required.Where(links.ContainsKey).Select(cell => links[cell]).Select(link => new
        {
            cell_address = NormalizeAddress((string?)link.Attribute("cellAddress")),
            snip_id = (string?)link.Attribute("snipId"),
            document_path = (string?)link.Parent?.Parent?.Attribute("originalPath") ?? (string?)link.Parent?.Parent?.Attribute("workingPath"),
            page = (int)link.Attribute("page")!,
            review_status = (string?)link.Attribute("reviewStatus") ?? "Open",
            task_id = (string?)link.Attribute("taskId")
        }).ToList();
        // The coverage counts are list lengths. For example, 5 required cells with 2 blank and 3
        // linked give required=5, blank=2, evidenced=3.
        return new { receipt = TargetReceipt(resolved), worksheet_name, address, range, required_cells = required, blank_cells = blank, evidence_report = evidence, coverage = new { required = required.Count, blank = blank.Count, evidenced = evidence.Count } };
    }

    /// <summary>The cells of a HeadlessWorkbookReader range by address, the header row left out.</summary>
    private static Dictionary<string, string?> RangeValues(object range) => JsonSerializer.SerializeToElement(range).GetProperty("rows").EnumerateArray()
        .SelectMany(row => row.GetProperty("cells").EnumerateArray())
        .ToDictionary(cell => cell.GetProperty("address").GetString()!, cell => cell.GetProperty("value").GetString(), StringComparer.OrdinalIgnoreCase);

    /// <summary>"Sheet1!$b$4" reads as "B4", as the add-in's tool host reads a cell address.</summary>
    private static string NormalizeAddress(string? address) => (address ?? string.Empty).Trim().Split('!')[^1].Replace("$", string.Empty).ToUpperInvariant();

    [McpServerTool(Name = "cysafen_load_documents", ReadOnly = false, Destructive = true, Idempotent = false), Description("Import PDF/image sources into the selected CysaFen workbook without opening Excel.")]
    public static async Task<object> LoadDocuments(WorkbookTargetInput target, string[] paths, string? pack_folder = null)
    {
        var resolved = target.ToCoreTarget();
        // The target is resolved before this check, so a bad target is reported before an empty
        // path list.
        if (paths is null || paths.Length == 0) throw new ArgumentException("At least one document path is required.", nameof(paths));
        if (resolved.Kind == WorkbookTargetKind.Live)
        {
            var payload = await Live.CallAsync(resolved, HttpMethod.Post, "/v1/documents/load", new
            {
                work_id = resolved.WorkbookId,
                paths,
                pack_folder
            }).ConfigureAwait(false);
            return AddReceipt(payload, Receipt("cysafen_load_documents", resolved));
        }
        foreach (var source in paths)
        {
            // Every source is checked before any write, so one missing file throws while the
            // workbook is still unchanged.
            if (!File.Exists(source)) throw new FileNotFoundException("Document source does not exist.", source);
        }

        // Paths are made absolute and deduplicated case-insensitively, so "a.pdf" and "A.PDF" in
        // the working folder count as one source.
        var normalized = paths.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // This count is read outside the mutation and only feeds the pack folder reported in the
        // receipt.
        var existingCount = Headless.Read(resolved.Path, CysaFenStateOperations.ListDocuments).Count;
        // With 20 as the threshold, 18 stored documents plus 2 new ones give 20 and report the
        // default pack folder, while 18 plus 1 reports null.
        var effectivePackFolder = !string.IsNullOrWhiteSpace(pack_folder)
            ? Path.GetFullPath(pack_folder!)
            : existingCount + normalized.Length >= 20
                ? Path.Combine(Path.GetDirectoryName(resolved.Path)!, Path.GetFileNameWithoutExtension(resolved.Path) + ".cysafen-pack")
                : null;
        // MutatePackage supplies both the open package and the state, so embedding can add hidden
        // sheets in the same write that changes the state.
        var mutation = Headless.MutatePackage(resolved.Path, (package, state) =>
        {
            // The count is recomputed from the state seen inside the mutation, so the pack
            // decision rests on that state rather than on the earlier read.
            var count = CysaFenStateOperations.ListDocuments(state).Count + normalized.Length;
            // Pack mode already set in the state keeps every later load in the pack, even when the
            // new total is below 20.
            var usePack = !string.IsNullOrWhiteSpace(pack_folder) || count >= 20 || CysaFenStateOperations.IsDocumentPackMode(state);
            // With no explicit folder, the pack folder sits beside the workbook as
            // "<name>.cysafen-pack". For example, "C:\w\Audit.xlsx" gives
            // "C:\w\Audit.cysafen-pack".
            var folder = string.IsNullOrWhiteSpace(pack_folder)
                ? Path.Combine(Path.GetDirectoryName(resolved.Path)!, Path.GetFileNameWithoutExtension(resolved.Path) + ".cysafen-pack")
                : Path.GetFullPath(pack_folder!);
            if (usePack)
            {
                // CreateDirectory does nothing when the folder exists. The state stores only the
                // folder's name, not its full path.
                Directory.CreateDirectory(folder);
                CysaFenStateOperations.SetDocumentPack(state, true, Path.GetFileName(folder));
                foreach (var source in normalized)
                {
                    var packedPath = Path.Combine(folder, Path.GetFileName(source));
                    // A file already in the pack with the same name and content is kept and not
                    // replaced. A same-named source with different content gets a numbered name.
                    var suffix = 2;
                    // Each candidate name is compared by content. If "inv.pdf" exists with other
                    // bytes, "inv (2).pdf" is tried next, then "inv (3).pdf", until a free or
                    // identical file is found.
                    while (File.Exists(packedPath) && !File.ReadAllBytes(packedPath).AsSpan().SequenceEqual(File.ReadAllBytes(source)))
                        packedPath = Path.Combine(folder, $"{Path.GetFileNameWithoutExtension(source)} ({suffix++}){Path.GetExtension(source)}");
                    // A copy is made only when no identical file was found, and the document is
                    // recorded under the packed path either way.
                    if (!File.Exists(packedPath)) File.Copy(source, packedPath);
                    CysaFenStateOperations.AddDocument(state, packedPath, null);
                }
                // Returning here ensures packed sources are never also embedded in the workbook.
                return;
            }
            // Below the pack threshold, each source is embedded into hidden sheets of the workbook
            // itself.
            foreach (var source in normalized) EmbedSource(package, state, source);
        });
        // The entity count is the number of distinct sources after deduplication, not the length
        // of the paths argument.
        return Receipt("cysafen_load_documents", resolved, mutation, true, normalized.Length, effectivePackFolder);
    }

    [McpServerTool(Name = "cysafen_list_documents", ReadOnly = true, Destructive = false, Idempotent = true), Description("List documents loaded in CysaFen for the explicitly selected workbook.")]
    public static async Task<object> ListDocuments(WorkbookTargetInput target)
    {
        var resolved = target.ToCoreTarget();
        if (resolved.Kind == WorkbookTargetKind.Live)
            return await Live.CallAsync(resolved, HttpMethod.Get, $"/v1/documents?workbook_id={Uri.EscapeDataString(resolved.WorkbookId)}").ConfigureAwait(false);
        // The document list and the pack flag come from two separate reads of the file.
        return new { receipt = TargetReceipt(resolved), documents = Headless.Read(resolved.Path, CysaFenStateOperations.ListDocuments), pack_mode = Headless.Read(resolved.Path, CysaFenStateOperations.IsDocumentPackMode) };
    }

    [McpServerTool(Name = "cysafen_list_task_types", ReadOnly = true, Destructive = false, Idempotent = true), Description("List the CysaFen Work Program task types supported by the add-in.")]
    public static async Task<object> ListTaskTypes(string? excel_instance_id = null)
    {
        // The live host is asked only when an instance id is given or exactly one connection is
        // known. With no id and zero or several connections, the fixed list below is returned.
        if (!string.IsNullOrWhiteSpace(excel_instance_id) || Discovery.ReadConnections().Count == 1)
        {
            var connection = Discovery.Select(excel_instance_id);
            return await Live.CallAsync(connection, HttpMethod.Get, "/v1/task-types").ConfigureAwait(false);
        }
        return new
        {
            task_types = new[]
            {
                "general", "invoice_extraction", "test_of_details", "three_way_match", "reviewer_summary",
                "voucher_test", "confirmation_test", "fs_tieout", "fixed_asset_test", "cutoff_test", "attribute_test"
            }
        };
    }

    [McpServerTool(Name = "cysafen_list_tasks", ReadOnly = true, Destructive = false, Idempotent = true), Description("List persisted CysaFen Work Program tasks for the selected workbook.")]
    public static async Task<object> ListTasks(WorkbookTargetInput target)
    {
        var resolved = target.ToCoreTarget();
        if (resolved.Kind == WorkbookTargetKind.Live)
            return await Live.CallAsync(resolved, HttpMethod.Get, $"/v1/tasks?workbook_id={Uri.EscapeDataString(resolved.WorkbookId)}").ConfigureAwait(false);
        return new { receipt = TargetReceipt(resolved), tasks = Headless.Read(resolved.Path, CysaFenStateOperations.ListTasks) };
    }

    [McpServerTool(Name = "cysafen_upsert_task", ReadOnly = false, Destructive = true, Idempotent = true), Description("Create or update a CysaFen Work Program task in the selected workbook.")]
    public static async Task<object> UpsertTask(
        WorkbookTargetInput target,
        string? task_id = null,
        string? task_type = null,
        string? title = null,
        string? worksheet_name = null,
        string? range_address = null,
        string[]? document_paths = null,
        string? instructions = null,
        double? tolerance = null,
        int? order = null,
        bool? allow_formula_correction = null,
        bool? allow_human_authored_changes = null)
    {
        var resolved = target.ToCoreTarget();
        // The body is sent only on the live path. The headless path passes the same arguments one
        // by one to UpsertTask.
        var body = new
        {
            work_id = resolved.WorkbookId,
            task_id,
            task_type,
            title,
            worksheet_name,
            range_address,
            document_paths,
            instructions,
            tolerance,
            order,
            allow_formula_correction,
            allow_human_authored_changes
        };
        if (resolved.Kind == WorkbookTargetKind.Live)
        {
            var payload = await Live.CallAsync(resolved, HttpMethod.Post, "/v1/tasks/upsert", body).ConfigureAwait(false);
            // savedLive is false because a live upsert changes the open workbook without saving
            // it.
            return AddReceipt(payload, Receipt("cysafen_upsert_task", resolved, savedLive: false, entities: 1));
        }
        CysaFenTaskRecord? updated = null;
        // updated is assigned inside the mutation callback, so it holds the stored record only
        // after Mutate returns.
        var mutation = Headless.Mutate(resolved.Path, state => updated = CysaFenStateOperations.UpsertTask(
            state, task_id, task_type, title, worksheet_name, range_address, document_paths, instructions,
            tolerance, order, allow_formula_correction, allow_human_authored_changes));
        return new { receipt = Receipt("cysafen_upsert_task", resolved, mutation, entities: 1), task = updated };
    }

    [McpServerTool(Name = "cysafen_prepare_agent_run", ReadOnly = false, Destructive = true, Idempotent = true), Description("Prepare a frozen, resumable Agent Run owned by the invoking MCP client.")]
    public static async Task<object> PrepareAgentRun(WorkbookTargetInput target, string request_id, string[]? task_ids = null, string? client_name = null, string? model_label = null, int max_passes = 3)
    {
        var resolved = target.ToCoreTarget();
        var body = new { work_id = resolved.WorkbookId, request_id, task_ids, client_name, model_label, max_passes };
        if (resolved.Kind == WorkbookTargetKind.Live)
        {
            var payload = await Live.CallAsync(resolved, HttpMethod.Post, "/v1/agent-runs", body).ConfigureAwait(false);
            return AddReceipt(payload, Receipt("cysafen_prepare_agent_run", resolved, savedLive: false, entities: 1));
        }
        CysaFenAgentRunRecord? run = null;
        // The headless run record also receives the workbook path. max_passes defaults to 3 on
        // both paths.
        var mutation = Headless.Mutate(resolved.Path, state => run = CysaFenStateOperations.PrepareAgentRun(state, request_id, task_ids, resolved.Path, client_name, model_label, max_passes));
        return new { receipt = Receipt("cysafen_prepare_agent_run", resolved, mutation, entities: 1), run };
    }

    [McpServerTool(Name = "cysafen_get_agent_run", ReadOnly = true, Destructive = false, Idempotent = true), Description("Read a persisted Agent Run manifest.")]
    public static async Task<object> GetAgentRun(WorkbookTargetInput target, string run_id)
    {
        var resolved = target.ToCoreTarget();
        if (resolved.Kind == WorkbookTargetKind.Live)
            return await Live.CallAsync(resolved, HttpMethod.Get, $"/v1/agent-runs/{Uri.EscapeDataString(run_id)}?workbook_id={Uri.EscapeDataString(resolved.WorkbookId)}").ConfigureAwait(false);
        // A missing run throws inside the read, so callers get an error rather than a null
        // manifest.
        return Headless.Read(resolved.Path, state => CysaFenStateOperations.FindRun(state, run_id) ?? throw new InvalidOperationException($"Agent run '{run_id}' does not exist."));
    }

    [McpServerTool(Name = "cysafen_advance_research_pass", ReadOnly = false, Destructive = true, Idempotent = true), Description("Advance a persisted Agent Run research pass.")]
    public static Task<object> AdvanceResearchPass(WorkbookTargetInput target, string run_id, string task_id, bool allow_extension = false)
        => UpdateRun(target, run_id, "Researching", "cysafen_advance_research_pass", fields: new { task_id, allow_extension });

    [McpServerTool(Name = "cysafen_resume_agent_run", ReadOnly = false, Destructive = true, Idempotent = true), Description("Resume an interrupted Agent Run without committing pending proposals.")]
    public static Task<object> ResumeAgentRun(WorkbookTargetInput target, string run_id, string? client_name = null, string? model_label = null)
        => UpdateRun(target, run_id, "Resumed", "cysafen_resume_agent_run", fields: new { client_name, model_label });

    [McpServerTool(Name = "cysafen_commit_agent_run", ReadOnly = false, Destructive = true, Idempotent = true), Description("Validate and commit independently valid CysaFen proposals. Live commits remain unsaved until save_workbook.")]
    public static async Task<object> CommitAgentRun(WorkbookTargetInput target, string run_id, string? summary = null)
    {
        // Live commits go through UpdateRun with savedLive false. Headless commits go through
        // HeadlessCommit, which writes the file directly.
        var resolved = target.ToCoreTarget();
        if (resolved.Kind == WorkbookTargetKind.Live)
            return await UpdateRun(target, run_id, "Committed", "cysafen_commit_agent_run", savedLive: false, fields: new { summary }).ConfigureAwait(false);
        var result = HeadlessCommit.Commit(resolved.Path, run_id, summary);
        // The commit result is wrapped as a mutation result so Receipt can report its recovery
        // copy path.
        var mutation = new HeadlessMutationResult { WorkbookPath = resolved.Path, RecoveryCopyPath = result.RecoveryCopyPath, Saved = result.Saved };
        // Entities are cells plus snips, so 3 cells and 2 snips report 5, and
        // existing_output_overwritten is true whenever at least one cell was written.
        return new { receipt = Receipt("cysafen_commit_agent_run", resolved, mutation, entities: result.CellsWritten + result.SnipsCreated, overwritten: result.CellsWritten > 0), commit_result = new { result.CellsWritten, result.SnipsCreated, result.SkippedTargets, result.Saved } };
    }

    [McpServerTool(Name = "cysafen_cancel_agent_run", ReadOnly = false, Destructive = true, Idempotent = true), Description("Cancel an Agent Run and release its lease without committing pending proposals.")]
    public static Task<object> CancelAgentRun(WorkbookTargetInput target, string run_id)
        => UpdateRun(target, run_id, "Cancelled", "cysafen_cancel_agent_run");

    [McpServerTool(Name = "read_selected_range", ReadOnly = true, Destructive = false, Idempotent = true), Description("Read the frozen task range required by the CysaFen Agent Run workflow.")]
    public static async Task<object> ReadSelectedRange(WorkbookTargetInput target, string run_id, string task_id)
    {
        var resolved = target.ToCoreTarget();
        // On headless targets the task is found by id case-insensitively, and run_id is not looked
        // up.
        if (resolved.Kind == WorkbookTargetKind.Headless)
        {
            var task = Headless.Read(resolved.Path, state => CysaFenStateOperations.ListTasks(state)
                .FirstOrDefault(item => string.Equals(item.TaskId, task_id, StringComparison.OrdinalIgnoreCase)));
            if (task is null) throw new InvalidOperationException($"Task '{task_id}' does not exist.");
            // A task without a worksheet or range address returns a null range instead of
            // throwing.
            if (string.IsNullOrWhiteSpace(task.WorksheetName) || string.IsNullOrWhiteSpace(task.RangeAddress))
                return new { run_id, task_id, task, range = (object?)null };
            return new { run_id, task_id, task, range = HeadlessReader.ReadRange(resolved.Path, task.WorksheetName, task.RangeAddress) };
        }
        return await AgentTool(target, run_id, task_id, "read_selected_range", null).ConfigureAwait(false);
    }

    [McpServerTool(Name = "read_range", ReadOnly = true, Destructive = false, Idempotent = true), Description("Read a bounded task-scoped range through the existing live host or headless adapter.")]
    public static async Task<object> ReadRange(WorkbookTargetInput target, string run_id, string task_id, string worksheet_name, string range_address, bool? expand_to_table = null)
    {
        var resolved = target.ToCoreTarget();
        // The headless read ignores run_id, task_id and expand_to_table and reads the given
        // address directly.
        if (resolved.Kind == WorkbookTargetKind.Headless)
            return HeadlessReader.ReadRange(resolved.Path, worksheet_name, range_address);
        return await AgentTool(target, run_id, task_id, "read_range", new { worksheet_name, range_address, expand_to_table }).ConfigureAwait(false);
    }

    [McpServerTool(Name = "list_loaded_documents", ReadOnly = true, Destructive = false, Idempotent = true), Description("List documents available to the frozen CysaFen task.")]
    public static async Task<object> ListLoadedDocuments(WorkbookTargetInput target, string run_id, string task_id)
    {
        var resolved = target.ToCoreTarget();
        if (resolved.Kind == WorkbookTargetKind.Headless)
            return new { run_id, task_id, documents = Headless.Read(resolved.Path, CysaFenStateOperations.ListDocuments) };
        return await AgentTool(target, run_id, task_id, "list_loaded_documents", null).ConfigureAwait(false);
    }

    [McpServerTool(Name = "cysafen_preparse_document", ReadOnly = true, Destructive = false, Idempotent = true), Description("Preparse one page of a loaded PDF for a headless saved-workbook target. Returns bounded words with integer bbox values in the viewer's 150-DPI page-image pixels, top-left origin, page dimensions and 1-based source PDF page numbers. Copy bbox directly to propose_snip without scaling. Use next_word_offset for more words; ocr_required means no embedded text. Live targets continue to use their viewer evidence-search tools.")]
    public static object PreparseDocument(WorkbookTargetInput target, string document_path, int page = 1, int word_offset = 0, int max_words = 500)
    {
        var resolved = target.ToCoreTarget();
        // Only headless targets are accepted, and every other kind throws before any file is read.
        if (resolved.Kind != WorkbookTargetKind.Headless)
            throw new NotSupportedException("PDF preparsing supports headless saved-workbook targets; use viewer evidence search for live targets.");
        // The path must match a loaded document's original or working path, and the working copy
        // is what gets parsed.
        var path = ResolveHeadlessDocumentPath(resolved, document_path);
        return new { receipt = TargetReceipt(resolved), layout = TextExtractor.GetLayout(path, page, word_offset, max_words) };
    }

    [McpServerTool(Name = "get_document_text", ReadOnly = true, Destructive = false, Idempotent = true), Description("Extract text from a CysaFen source document.")]
    public static async Task<object> GetDocumentText(WorkbookTargetInput target, string run_id, string task_id, string document_path, int? page = null, int? max_chars = null)
    {
        var resolved = target.ToCoreTarget();
        // The text comes from the loaded working copy that the given path resolves to.
        if (resolved.Kind == WorkbookTargetKind.Headless)
            return new { run_id, task_id, document_path, page, text = TextExtractor.Extract(ResolveHeadlessDocumentPath(resolved, document_path), page, max_chars) };
        return await AgentTool(target, run_id, task_id, "get_document_text", new { document_path, page, max_chars }).ConfigureAwait(false);
    }

    [McpServerTool(Name = "find_candidate_matches", ReadOnly = true, Destructive = false, Idempotent = true), Description("Find bounded document evidence candidates for a task target. Headless PDF matches include page, matched_text and bbox in 150-DPI page_image_pixels with top-left origin; copy bbox directly to propose_snip without rescaling.")]
    public static async Task<object> FindCandidateMatches(WorkbookTargetInput target, string run_id, string task_id, string[] queries, string worksheet_name, string cell_address, string? document_path = null, int? max_results = null)
    {
        var resolved = target.ToCoreTarget();
        if (resolved.Kind == WorkbookTargetKind.Headless)
        {
            var limit = max_results ?? 20;
            // The limit defaults to 20 and must lie between 1 and 100 inclusive.
            if (limit is <= 0 or > 100) throw new ArgumentOutOfRangeException(nameof(max_results));
            // With no document_path every loaded document is searched through its working path.
            // Otherwise the one given path must resolve to a loaded document.
            var paths = string.IsNullOrWhiteSpace(document_path)
                ? Headless.Read(resolved.Path, CysaFenStateOperations.ListDocuments).Select(item => item.WorkingPath).ToArray()
                : [ResolveHeadlessDocumentPath(resolved, document_path)];
            // The limit goes to each document's search and also caps the combined list, so earlier
            // documents in the list fill it first.
            var matches = paths.SelectMany(path => TextExtractor.Find(path, queries, limit)
                .Select(match => new { document_path = path, match })).Take(limit).ToArray();
            return new { run_id, task_id, worksheet_name, cell_address, candidate_matches = matches };
        }
        return await AgentTool(target, run_id, task_id, "find_candidate_matches", new { queries, worksheet_name, cell_address, document_path, max_results }).ConfigureAwait(false);
    }

    [McpServerTool(Name = "propose_excel_write", ReadOnly = false, Destructive = true, Idempotent = true), Description("Record a proposed CysaFen cell write before commit.")]
    public static Task<object> ProposeExcelWrite(WorkbookTargetInput target, string run_id, string task_id, string worksheet_name, string cell_address, string value, string? reason = null, string? source_document_path = null, int? source_page = null, double? confidence = null, string disposition = "confirmed", string evidence_coverage = "direct", string? previous_value = null, string? previous_formula = null, string? contextual_explanation = null)
        => AgentTool(target, run_id, task_id, "propose_excel_write", new { worksheet_name, cell_address, value, reason, source_document_path, source_page, confidence, disposition, evidence_coverage, previous_value, previous_formula, contextual_explanation });

    [McpServerTool(Name = "propose_snip", ReadOnly = false, Destructive = true, Idempotent = true), Description("Record a proposed page/bounding-box CysaFen snip before commit.")]
    public static Task<object> ProposeSnip(WorkbookTargetInput target, string run_id, string task_id, string document_path, int page, SnipBoundingBoxInput bbox, string worksheet_name, string cell_address, string? reason = null, string? matched_text = null, string? snip_type = null, double? confidence = null)
        => AgentTool(target, run_id, task_id, "propose_snip", new { document_path, page, bbox, worksheet_name, cell_address, reason, matched_text, snip_type, confidence });

    [McpServerTool(Name = "propose_row_outcome", ReadOnly = false, Destructive = true, Idempotent = true), Description("Record a CysaFen row-level outcome before commit.")]
    public static Task<object> ProposeRowOutcome(WorkbookTargetInput target, string run_id, string task_id, int sheet_row_number, string outcome, string message, string? candidate_document = null, double? difference = null, double? confidence = null)
        => AgentTool(target, run_id, task_id, "propose_row_outcome", new { sheet_row_number, outcome, message, candidate_document, difference, confidence });

    /// <summary>Resolves a model path to the exact loaded working copy in the selected workbook.</summary>
    private static string ResolveHeadlessDocumentPath(WorkbookTarget target, string documentPath)
    {
        // Both the given path and the stored paths are made absolute and compared
        // case-insensitively, so a relative path matches from the current working folder.
        var normalized = Path.GetFullPath(documentPath);
        var record = Headless.Read(target.Path, CysaFenStateOperations.ListDocuments)
            .FirstOrDefault(item => string.Equals(Path.GetFullPath(item.OriginalPath), normalized, StringComparison.OrdinalIgnoreCase)
                || string.Equals(Path.GetFullPath(item.WorkingPath), normalized, StringComparison.OrdinalIgnoreCase));
        // Whether the caller used the original or the working path, the working path is returned.
        return record?.WorkingPath ?? throw new InvalidOperationException("The document is not loaded in the selected workbook.");
    }

    private static async Task<object> UpdateRun(WorkbookTargetInput target, string runId, string status, string tool, bool savedLive = true, object? fields = null)
    {
        var resolved = target.ToCoreTarget();
        if (resolved.Kind == WorkbookTargetKind.Live)
        {
            // The tool name selects the run endpoint, and any name not listed maps to "cancel".
            var path = tool switch
            {
                "cysafen_advance_research_pass" => "pass",
                "cysafen_resume_agent_run" => "resume",
                "cysafen_commit_agent_run" => "commit",
                _ => "cancel"
            };
            // The tool's own arguments go beside work_id under the names the host reads.
            var body = JsonSerializer.SerializeToNode(fields ?? new { }, JsonDefaults.Options)!.AsObject();
            // work_id is set after serialization, so it replaces any field of the same name in
            // fields.
            body["work_id"] = resolved.WorkbookId;
            var payload = await Live.CallAsync(resolved, HttpMethod.Post, $"/v1/agent-runs/{Uri.EscapeDataString(runId)}/{path}", body)
                .ConfigureAwait(false);
            // Only a live commit is reported as unsaved. The other run updates report saved_now as
            // true.
            return AddReceipt(payload, Receipt(tool, resolved, savedLive: tool != "cysafen_commit_agent_run", entities: 1));
        }
        CysaFenAgentRunRecord? run = null;
        // Headless run updates only change the stored status, and no other field in fields is
        // applied.
        var mutation = Headless.Mutate(resolved.Path, state => run = CysaFenStateOperations.UpdateRunStatus(state, runId, status));
        // savedLive has no effect on this receipt, because saved_now is true for every headless
        // target.
        return new { receipt = Receipt(tool, resolved, mutation, savedLive), run };
    }

    private static async Task<object> AgentTool(WorkbookTargetInput target, string runId, string taskId, string toolName, object? arguments)
    {
        var resolved = target.ToCoreTarget();
        if (resolved.Kind == WorkbookTargetKind.Live)
        {
            // Run id, task id and tool name are each URL-escaped into the path, and the arguments
            // are nested under "arguments" beside work_id.
            var payload = await Live.CallAsync(resolved, HttpMethod.Post, $"/v1/agent-runs/{Uri.EscapeDataString(runId)}/tasks/{Uri.EscapeDataString(taskId)}/tools/{Uri.EscapeDataString(toolName)}", new { work_id = resolved.WorkbookId, arguments }).ConfigureAwait(false);
            return AddReceipt(payload, Receipt(toolName, resolved, savedLive: false, entities: 1));
        }
        // Proposals and candidate searches are stored in the run as the arguments serialized to
        // JSON, so a later commit can read them back.
        if (toolName.StartsWith("propose_", StringComparison.OrdinalIgnoreCase) || string.Equals(toolName, "find_candidate_matches", StringComparison.OrdinalIgnoreCase))
        {
            var mutation = Headless.Mutate(resolved.Path, state => CysaFenStateOperations.RecordToolProposal(
                state, runId, taskId, toolName, System.Text.Json.JsonSerializer.Serialize(arguments, JsonDefaults.Options)));
            return new { ok = true, receipt = Receipt(toolName, resolved, mutation, entities: 1), target = TargetReceipt(resolved), run_id = runId, task_id = taskId, tool = toolName, arguments };
        }
        // Any other tool name returns without writing the file, and no entry is added to the
        // receipt log.
        return new { ok = true, receipt = TargetReceipt(resolved), run_id = runId, task_id = taskId, tool = toolName, arguments, note = "Headless provider-owned operation recorded; ordinary spreadsheet editing remains outside CysaFen." };
    }

    /// <summary>
    /// Each call gets a new GUID job id and a UTC timestamp. saved_now is true for headless targets
    /// and follows savedLive for live ones.
    /// </summary>
    private static object Receipt(string tool, WorkbookTarget target, HeadlessMutationResult? mutation = null, bool savedLive = true, int entities = 0, string? packFolder = null, bool overwritten = false)
    {
        var item = new
        {
            job_id = Guid.NewGuid().ToString("N"),
            completed_at = DateTime.UtcNow,
            tool,
            plugin_version = "4.2.0",
            target = TargetReceipt(target),
            entities_extracted = entities,
            existing_output_overwritten = overwritten,
            saved_now = target.Kind == WorkbookTargetKind.Headless || savedLive,
            recovery_copy_path = mutation?.RecoveryCopyPath,
            document_pack_folder = packFolder,
            warnings = Array.Empty<string>()
        };
        // The receipt is logged before it is returned, so a receipt is written even if the caller
        // later discards the reply.
        Receipts.Append(item);
        return item;
    }

    /// <summary>
    /// Headless receipts name the file path. Live receipts name the instance and workbook ids
    /// instead.
    /// </summary>
    private static object TargetReceipt(WorkbookTarget target) => target.Kind == WorkbookTargetKind.Headless
        ? new { mode = "headless", path = target.Path }
        : new { mode = "live", excel_instance_id = target.ExcelInstanceId, workbook_id = target.WorkbookId };

    private static object AddReceipt(JsonElement payload, object receipt)
    {
        // An object reply is rebuilt with a "receipt" property, and any receipt property the host
        // sent is replaced. Any other reply is wrapped together with the receipt.
        if (payload.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            var node = JsonNode.Parse(payload.GetRawText())!.AsObject();
            node["receipt"] = JsonSerializer.SerializeToNode(receipt, JsonDefaults.Options);
            return node;
        }
        return new { payload, receipt };
    }

    /// <summary>Embeds the original source and exact chunks using CysaFen's established encoding.</summary>
    private static void EmbedSource(SpreadsheetDocument package, CysaFenWorkbookState state, string source)
    {
        // A new id is made on every call, so embedding the same file twice adds a second set of
        // rows under a different id.
        var id = Guid.NewGuid().ToString("N");
        var bytes = File.ReadAllBytes(source);
        // The SHA-256 is hex-encoded and lowercased, and it is stored both on the document element
        // and in the sources sheet.
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant();
        var root = state.Document.Root!;
        XNamespace ns = XNamespace.Get("urn:cysafen:workbook-state:v2");
        var documents = root.Element(ns + "documents")!;
        // source is already an absolute path here, so it matches a document stored under the same
        // absolute original path, ignoring case.
        var existing = documents.Elements(ns + "document").FirstOrDefault(item => string.Equals((string?)item.Attribute("originalPath"), source, StringComparison.OrdinalIgnoreCase));
        if (existing is null)
        {
            CysaFenStateOperations.AddDocument(state, source, id);
            // The new document is taken as the last element, so AddDocument must append it at the
            // end.
            existing = documents.Elements(ns + "document").Last();
        }
        // An existing document gets the new id and hash, which points it at the rows added by this
        // call.
        existing.SetAttributeValue("embeddedSourceId", id);
        existing.SetAttributeValue("sha256", hash);
        existing.SetAttributeValue("fileName", Path.GetFileName(source));

        var workbookPart = package.WorkbookPart!;
        var sources = GetOrCreateHiddenSheet(workbookPart, "_embedded_sources");
        var payloads = GetOrCreateHiddenSheet(workbookPart, "_embedded_payloads");
        // Headers are rewritten on every call. EnsureCell reuses their cells, so they stay in row
        // 1 once.
        EnsureCell(sources.Worksheet, 1, 1, "source_id");
        EnsureCell(sources.Worksheet, 1, 2, "file_name");
        EnsureCell(sources.Worksheet, 1, 3, "original_path");
        EnsureCell(sources.Worksheet, 1, 4, "imported_utc");
        EnsureCell(sources.Worksheet, 1, 5, "sha256");
        // The next row is taken after the headers exist, so the first source lands in row 2.
        var sourceRow = NextRow(sources.Worksheet);
        EnsureCell(sources.Worksheet, sourceRow, 1, id);
        EnsureCell(sources.Worksheet, sourceRow, 2, Path.GetFileName(source));
        EnsureCell(sources.Worksheet, sourceRow, 3, source);
        EnsureCell(sources.Worksheet, sourceRow, 4, DateTime.UtcNow.ToString("O"));
        EnsureCell(sources.Worksheet, sourceRow, 5, hash);

        EnsureCell(payloads.Worksheet, 1, 1, "source_id");
        EnsureCell(payloads.Worksheet, 1, 2, "chunk_index");
        EnsureCell(payloads.Worksheet, 1, 3, "chunk_data");
        var payloadRow = NextRow(payloads.Worksheet);
        // A full chunk of 22,500 bytes encodes to 30,000 Base64 characters. A 50,000-byte file
        // gives chunks 0, 1 and 2 of 22,500, 22,500 and 5,000 bytes.
        const int chunkSize = 22_500;
        for (var offset = 0; offset < bytes.Length; offset += chunkSize)
        {
            var count = Math.Min(chunkSize, bytes.Length - offset);
            // The row advances after the id is written, so the next two cells use payloadRow - 1
            // to stay on the same row.
            EnsureCell(payloads.Worksheet, payloadRow++, 1, id);
            EnsureCell(payloads.Worksheet, payloadRow - 1, 2, (offset / chunkSize).ToString());
            EnsureCell(payloads.Worksheet, payloadRow - 1, 3, Convert.ToBase64String(bytes, offset, count));
        }
        // Both worksheets are saved explicitly so their parts carry the new rows.
        sources.Worksheet.Save();
        payloads.Worksheet.Save();
    }

    private static WorksheetPart GetOrCreateHiddenSheet(WorkbookPart workbookPart, string name)
    {
        // Sheet names are compared case-insensitively, and a found sheet is set hidden again even
        // if it was shown.
        var existingSheet = workbookPart.Workbook.Sheets!.Elements<Sheet>().FirstOrDefault(item => string.Equals(item.Name?.Value, name, StringComparison.OrdinalIgnoreCase));
        if (existingSheet is not null)
        {
            existingSheet.State = SheetStateValues.Hidden;
            return (WorksheetPart)workbookPart.GetPartById(existingSheet.Id!.Value!);
        }
        var part = workbookPart.AddNewPart<WorksheetPart>();
        part.Worksheet = new Worksheet(new SheetData());
        // The new sheet id is one more than the largest present, so ids 1, 2 and 5 give 6, and a
        // workbook with no sheets gives 1.
        var sheetId = workbookPart.Workbook.Sheets!.Elements<Sheet>().Select(item => item.SheetId?.Value ?? 0u).DefaultIfEmpty(0u).Max() + 1;
        workbookPart.Workbook.Sheets.Append(new Sheet { Name = name, SheetId = sheetId, Id = workbookPart.GetIdOfPart(part), State = SheetStateValues.Hidden });
        return part;
    }

    private static int NextRow(Worksheet worksheet)
    {
        var data = worksheet.GetFirstChild<SheetData>();
        // The next row is one past the highest row index, not the count of rows. Missing sheet
        // data or no rows gives 1.
        return data is null ? 1 : (int)data.Elements<Row>().Select(row => row.RowIndex?.Value ?? 0u).DefaultIfEmpty(0u).Max() + 1;
    }

    private static void EnsureCell(Worksheet worksheet, int rowNumber, int columnNumber, string value)
    {
        // Sheet data is created when missing, so the cell always has a row container.
        var data = worksheet.GetFirstChild<SheetData>() ?? worksheet.AppendChild(new SheetData());
        var row = data.Elements<Row>().FirstOrDefault(item => item.RowIndex?.Value == rowNumber);
        // A new row is appended at the end of the sheet data, whatever its index.
        if (row is null) data.Append(row = new Row { RowIndex = (uint)rowNumber });
        var letters = string.Empty;
        // Column numbers convert to base-26 letters. For 28, the first step gives "B" and n
        // becomes 1, the next gives "A", so the result is "AB". 1 gives "A" and 27 gives "AA".
        for (var n = columnNumber; n > 0; n = (n - 1) / 26) letters = (char)(65 + ((n - 1) % 26)) + letters;
        var cell = row.Elements<Cell>().FirstOrDefault(item => item.CellReference?.Value == letters + rowNumber);
        // A new cell is appended at the end of its row, so order follows the order of the calls.
        if (cell is null) row.Append(cell = new Cell { CellReference = letters + rowNumber });
        cell.DataType = CellValues.InlineString;
        cell.InlineString = new InlineString(new Text(value));
        // Setting an inline string and clearing CellValue leaves the inline text as the cell's
        // only value.
        cell.CellValue = null;
    }
}
