/*
 * Holds the fixed instruction text that Program assigns as the MCP server's instructions, so every
 * connecting client receives it during setup.
 */
namespace CysaFen.Mcp;

public static class McpInstructions
{
    /// <summary>
    /// The text tells a client the rules it cannot infer from tool schemas. License activation
    /// happens only in the Excel add-in, and each call names one headless or live target. It lists
    /// the steps of an Agent Run, and says headless writes persist at once while live commits wait
    /// for cysafen_save_workbook. Returned bbox values are already in 150-DPI page pixels and pages
    /// use 1-based source numbering. Some failures are typed and must not lead to switching from
    /// live to headless.
    /// </summary>
    public const string Text = "CysaFen provides typed provider-owned evidence and workbook-state operations. " +
        "Protected tools require an activated CysaFen license with the mcp feature. Activate or refresh it in " +
        "the Excel add-in; never ask for license keys or access tokens in prompts or tool arguments. " +
        "Choose exactly one explicit target per call: {kind:'headless',path:absolute .xlsx/.xlsm} for a saved " +
        "package, or {kind:'live',excel_instance_id,workbook_id} for a workbook already open in an authenticated " +
        "Excel CysaFen host. The server never launches Excel, opens workbooks, switches target modes, or calls " +
        "an internal model/API key. Use ordinary workbook tools for ordinary spreadsheet editing; use CysaFen " +
        "tools only for documents, evidence search, snips, anchors, Work Program tasks, Agent Runs, proposals, " +
        "commits, completeness, and Custom XML state. For a run, import or list documents, select a task, prepare " +
        "a frozen Agent Run, read its task-scoped range, search explicit evidence, record proposals, inspect the " +
        "manifest, commit valid proposals, inspect completeness, and explicitly save live workbooks. Headless " +
        "mutations are durable immediately and return saved=true; live commits remain unsaved until " +
        "cysafen_save_workbook. For headless PDF evidence, call cysafen_preparse_document after loading " +
        "documents, or use find_candidate_matches. Returned bbox values are already in the viewer's 150-DPI " +
        "page_image_pixels, top-left origin: copy them into propose_snip without rescaling or estimating " +
        "coordinates. Page numbers identify 1-based source PDF pages; do not substitute viewer display-page " +
        "numbering after page rearrangement. Empty embedded text requires OCR, not guessed boxes. Never fall back " +
        "from an unavailable live host to a headless file write. Treat workbook_busy, live_host_unavailable, and " +
        "live_migration_required as typed failures.";
}
