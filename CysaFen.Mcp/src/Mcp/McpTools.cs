/*
 * Holds the fixed tool catalog and version string for the MCP server, plus the input shapes used
 * by tool arguments. WorkbookTargetInput turns a JSON target object into a core WorkbookTarget,
 * and SnipBoundingBoxInput carries an integer rectangle.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.Json.Serialization;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using CysaFen.Core;

namespace CysaFen.Mcp;

public static class McpToolCatalog
{
    public const string Version = "4.2.0";
    private static readonly string[] ToolNames =
    [
        // Shared CysaFen domain/runtime tools
        "cysafen_health",
        "cysafen_capabilities",
        "cysafen_list_workbooks",
        "cysafen_save_workbook",
        "cysafen_inspect_completeness",
        "cysafen_load_documents",
        "cysafen_list_documents",
        "cysafen_preparse_document",
        "cysafen_list_task_types",
        "cysafen_list_tasks",
        "cysafen_upsert_task",
        "cysafen_prepare_agent_run",
        "cysafen_get_agent_run",
        "cysafen_advance_research_pass",
        "cysafen_resume_agent_run",
        "cysafen_commit_agent_run",
        "cysafen_cancel_agent_run",

        // Workbook bridge tools
        "read_selected_range",
        "read_range",
        "list_loaded_documents",
        "get_document_text",
        "find_candidate_matches",
        "propose_excel_write",
        "propose_snip",
        "propose_row_outcome"
    ];
    /// <summary>
    /// Wraps the array in a ReadOnlyCollection, so callers cannot change the catalog through this
    /// property.
    /// </summary>
    public static IReadOnlyList<string> Names { get; } =
        new ReadOnlyCollection<string>(ToolNames);
}

public sealed class WorkbookTargetInput
{
    /// <summary>
    /// Null until deserialization sets it; a null or unknown value makes ToCoreTarget throw
    /// ArgumentException.
    /// </summary>
    [JsonPropertyName("kind")] public string Kind { get; set; } = null!;
    [JsonPropertyName("path")] public string? Path { get; set; }
    [JsonPropertyName("excel_instance_id")] public string? ExcelInstanceId { get; set; }
    [JsonPropertyName("workbook_id")] public string? WorkbookId { get; set; }
    /// <summary>
    /// Kind is compared ignoring case. A missing path or id is passed on as an empty string, so
    /// this method does not check it.
    /// </summary>
    public WorkbookTarget ToCoreTarget()
    {
        if (string.Equals(Kind, "headless", StringComparison.OrdinalIgnoreCase))
            return WorkbookTarget.Headless(Path ?? string.Empty);
        if (string.Equals(Kind, "live", StringComparison.OrdinalIgnoreCase))
            return WorkbookTarget.Live(ExcelInstanceId ?? string.Empty, WorkbookId ?? string.Empty);
        throw new ArgumentException("target.kind must be either 'headless' or 'live'.", nameof(Kind));
    }
}
/// <summary>
/// The property names are lowercase and have no JsonPropertyName attributes, unlike
/// WorkbookTargetInput.
/// </summary>
public sealed class SnipBoundingBoxInput
{
    public int x { get; set; }
    public int y { get; set; }
    public int width { get; set; }
    public int height { get; set; }
}
