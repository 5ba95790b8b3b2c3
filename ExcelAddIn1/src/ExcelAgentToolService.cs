/*
 * Gives a tool-calling agent a set of JSON function tools for an Excel run and records what the
 * agent proposes. BuildToolDefinitions produces strict JSON schemas for the tools.
 * ExecuteToolAsync parses each call's JSON arguments, sends it to a handler and wraps the outcome
 * in an ok/error envelope. The read tools look at worksheet ranges and at the text of the
 * documents chosen for the run. The propose tools store write, snip and row-outcome proposals in
 * memory and leave the workbook alone. BuildRunResult then collects those proposals and uses
 * cached search hits to widen or add evidence snips. A frozen range confines reads and proposals
 * to one workbook, worksheet and block of output cells.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Docnet.Core.Bindings;
using Docnet.Core.Models;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelAddIn1
{
    /// <summary>
    /// One instance serves one run. It holds the deduplicated run documents, the proposal
    /// collections and the cache of search hits. ExecuteToolAsync fills that state and
    /// BuildRunResult reads it, so the cache and the header-key set are shared between the tool
    /// handlers and the result-building passes.
    /// </summary>
    internal sealed class ExcelAgentToolService
    {
        /// <summary>
        /// A snapshot reads at most this many rows of a range, with the header row counted among
        /// them. Rows past the cap are not read, and SelectionNote records that the read was
        /// truncated.
        /// </summary>
        private const int MaxSelectionRows = 200;
        /// <summary>
        /// This is the column cap that goes with MaxSelectionRows. For example, a selection of 300
        /// rows by 25 columns is read as 200 by 20, with a note saying so.
        /// </summary>
        private const int MaxSelectionColumns = 20;
        /// <summary>
        /// When only a single anchor cell is selected, this many header/value slots are suggested,
        /// running right from the anchor.
        /// </summary>
        private const int DefaultAnchorOutputColumns = 12;
        /// <summary>
        /// This is the character budget that get_document_text uses when max_chars is missing, zero
        /// or negative.
        /// </summary>
        private const int DefaultDocumentTextChars = 8000;
        /// <summary>
        /// This is the result cap for find_candidate_matches when max_results is missing or not
        /// positive. ScoreDocumentHint also uses it as the base score for partial name matches, so
        /// changing it changes those scores too.
        /// </summary>
        private const int DefaultCandidateLimit = 50;

        /// <summary>
        /// This is how long a PDF may wait for its embedded text before the code goes on. A timeout
        /// or any failure during this wait is ignored.
        /// </summary>
        private static readonly TimeSpan EmbeddedTextWaitTimeout = TimeSpan.FromSeconds(3);
        /// <summary>
        /// This is how long OCR loading may run before document preparation gives up with a
        /// TimeoutException.
        /// </summary>
        private static readonly TimeSpan OcrReadinessTimeout = TimeSpan.FromSeconds(60);
        /// <summary>
        /// Result payloads are serialized with camelCase property names, so a summary's DisplayName
        /// goes out as displayName. The envelope keys ok, result and error are written literally.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = false
        };

        private readonly ImageViewerControl _viewer;
        private readonly DocumentManager _documentManager;
        private readonly Excel.Application _application;
        /// <summary>
        /// When this is set, read_selected_range returns a copy of it instead of the live
        /// selection. With it set, list_worksheets and clear_range are refused and read_range is
        /// limited to its worksheet. It also supplies the output geometry for table and invoice
        /// runs.
        /// </summary>
        private readonly ExcelAgentSelectedRangeSnapshot _frozenSelectedRange;
        /// <summary>
        /// When this is false, propose_excel_write is refused, BuildRunResult leaves out write
        /// proposals and the evidence-matching passes are skipped.
        /// </summary>
        private readonly bool _allowExcelWrites;
        private readonly bool _captureRowOutcomes;
        /// <summary>
        /// In document table mode the frozen range is read as one header row followed by one data
        /// row per run document, in run order. Each value write is tied to its row's document.
        /// </summary>
        private readonly bool _documentTableOutput;
        /// <summary>
        /// This holds the full name of the workbook that was active at construction. In table mode
        /// every tool call and every cell resolution compares the active workbook against it.
        /// </summary>
        private readonly string _documentTableWorkbookName;
        private readonly bool _invoiceExtraction;
        /// <summary>
        /// The output geometry is taken once from the frozen range at construction. These fields
        /// stay zero unless table or invoice mode is on.
        /// </summary>
        private readonly int _outputStartRow;
        private readonly int _outputStartColumn;
        private readonly int _outputColumnCount;
        /// <summary>
        /// This is the sheet column of the first header that counts as a document header. If no
        /// header qualifies, FindIndex returns -1, which is clamped to 0, so the first output
        /// column is used. Table-mode writes to this column are refused.
        /// </summary>
        private readonly int _documentColumn;
        /// <summary>
        /// These are the run documents in caller order with duplicates removed. In table mode,
        /// document i belongs to sheet row _outputStartRow + 1 + i.
        /// </summary>
        private readonly List<DocumentEntry> _runDocuments = new List<DocumentEntry>();
        /// <summary>
        /// Write proposals are keyed by trimmed "sheet|cell" and compared case-insensitively.
        /// Proposing the same cell again updates the stored object in place, so it keeps its first
        /// ProposalId.
        /// </summary>
        private readonly Dictionary<string, ExcelAgentWriteProposal> _writeProposals = new Dictionary<string, ExcelAgentWriteProposal>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// These are the header-row cells written in table mode when invoice mode is off.
        /// BuildRunResult and the evidence passes skip them, so headers never get snips or search
        /// queries.
        /// </summary>
        private readonly HashSet<string> _documentTableHeaderKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Snip proposals are kept in arrival order. The dictionary after this one indexes the same
        /// objects by a geometry key so that an exact repeat can be found.
        /// </summary>
        private readonly List<ExcelAgentSnipProposal> _snipProposals = new List<ExcelAgentSnipProposal>();
        private readonly Dictionary<string, ExcelAgentSnipProposal> _snipProposalsByKey = new Dictionary<string, ExcelAgentSnipProposal>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// This cache of search hits, each with a bounding box, is filled by find_candidate_matches
        /// and by AddWriteValueCandidateMatches. BuildRunResult consumes it and then clears it.
        /// </summary>
        private readonly List<ExcelAgentCandidateMatch> _candidateMatches = new List<ExcelAgentCandidateMatch>();
        /// <summary>
        /// Each sheet row keeps at most one outcome, because a new outcome replaces any earlier one
        /// for the same row.
        /// </summary>
        private readonly List<ExcelAgentRowOutcome> _rowOutcomes = new List<ExcelAgentRowOutcome>();
        /// <summary>
        /// This single counter serves every proposal-id prefix. LoadRunResult resets it to the
        /// number of loaded items.
        /// </summary>
        private int _proposalSequence;

        /// <summary>
        /// The version is the number of write cells plus stored snips, so re-proposing an existing
        /// cell or repeating a snip leaves it unchanged. For example, 3 writes and 2 snips give 5;
        /// proposing one of those 3 cells again still gives 5, while a write to a new cell gives 6.
        /// Row outcomes are not counted.
        /// </summary>
        internal int ProposalVersion { get { return _writeProposals.Count + _snipProposals.Count; } }

        /// <summary>
        /// This overload has no frozen range, allows Excel writes and turns off row outcomes, so
        /// every cell resolution stays unfenced.
        /// </summary>
        public ExcelAgentToolService(
            ImageViewerControl viewer,
            IEnumerable<DocumentEntry> selectedDocuments)
            : this(viewer, selectedDocuments, null, allowExcelWrites: true, captureRowOutcomes: false)
        {
        }

        /// <summary>
        /// The constructor checks its inputs in order: viewer, document list, the viewer's document
        /// manager, and then a live Excel application. In table or invoice mode it also resolves
        /// the frozen output geometry against the active workbook, so that workbook must already be
        /// open and active.
        /// </summary>
        public ExcelAgentToolService(
            ImageViewerControl viewer,
            IEnumerable<DocumentEntry> selectedDocuments,
            ExcelAgentSelectedRangeSnapshot frozenSelectedRange,
            bool allowExcelWrites,
            bool captureRowOutcomes,
            bool documentTableOutput = false,
            bool invoiceExtraction = false)
        {
            if (viewer == null)
            {
                throw new ArgumentNullException(nameof(viewer));
            }

            if (selectedDocuments == null)
            {
                throw new ArgumentNullException(nameof(selectedDocuments));
            }

            _viewer = viewer;
            _documentManager = viewer.DocumentManager;
            if (_documentManager == null)
            {
                throw new ArgumentException("Viewer has no document manager.", nameof(viewer));
            }

            // The Excel application comes from the runtime bridge, not from the viewer. If none is
            // available, construction fails before any state is set.
            _application = ExcelAgentRuntimeBridge.GetExcelApplication();
            if (_application == null)
            {
                throw new InvalidOperationException("Excel application is not available.");
            }

            _frozenSelectedRange = frozenSelectedRange;
            _allowExcelWrites = allowExcelWrites;
            _captureRowOutcomes = captureRowOutcomes;
            _documentTableOutput = documentTableOutput;
            _invoiceExtraction = invoiceExtraction;
            if (documentTableOutput || invoiceExtraction)
            {
                // Output geometry can only come from a frozen range. Without one, table and
                // invoice modes would have no rows or columns to fence writes to.
                if (frozenSelectedRange == null) throw new InvalidOperationException("This task needs a frozen output range.");
                _documentTableWorkbookName = _application.ActiveWorkbook?.FullName;
                // Geometry example: a frozen range of B3:F8 gives start row 3, start column 2 and
                // 5 output columns. If the third header is the document header, the document
                // column is 2 + 2 = 4, which is column D.
                var range = ResolveWorksheetRangeStatic(_application, frozenSelectedRange.WorksheetName, frozenSelectedRange.RangeAddress);
                _outputStartRow = range.Row;
                _outputStartColumn = range.Column;
                _outputColumnCount = range.Columns.Count;
                int documentIndex = frozenSelectedRange.Headers.FindIndex(AuditTaskTypeRegistry.IsDocumentHeader);
                _documentColumn = _outputStartColumn + Math.Max(0, documentIndex);
            }
            // SameDocument removes duplicates, keeping the first occurrence and its position. Null
            // entries are dropped before the comparison.
            foreach (var document in selectedDocuments.Where(d => d != null))
            {
                if (!_runDocuments.Any(existing => SameDocument(existing, document)))
                {
                    _runDocuments.Add(document);
                }
            }

            if (_runDocuments.Count == 0)
            {
                throw new InvalidOperationException("Select one or more CysaFen documents for this Excel Agent run.");
            }

            // Table mode maps output rows to documents by position. The frozen snapshot's data-row
            // count must therefore equal the document count, or the index arithmetic in
            // ProposeExcelWriteCore and ProposeSnipCore would point at the wrong document or past
            // the list.
            if (_documentTableOutput && _runDocuments.Count != _frozenSelectedRange.Rows.Count)
            {
                throw new InvalidOperationException("The document table rows do not match the selected documents.");
            }
        }

        /// <summary>
        /// This overload gives the default tool set: writes on, row outcomes off and no
        /// frozen-sheet fence.
        /// </summary>
        public static JsonArray BuildToolDefinitions()
        {
            return BuildToolDefinitions(includeExcelWrites: true, includeRowOutcomes: false, fenceToFrozenSheet: false);
        }

        public static JsonArray BuildToolDefinitions(bool includeExcelWrites, bool includeRowOutcomes)
        {
            return BuildToolDefinitions(includeExcelWrites, includeRowOutcomes, fenceToFrozenSheet: false, agentDriven: false);
        }

        /// <summary>
        /// Every tool schema is strict, lists each of its properties as required and forbids extra
        /// properties. Optional inputs are therefore typed as nullable unions such as
        /// ["integer","null"] and arrive as JSON null, which the Read* helpers treat as absent.
        /// </summary>
        public static JsonArray BuildToolDefinitions(bool includeExcelWrites, bool includeRowOutcomes, bool fenceToFrozenSheet, bool agentDriven = false)
        {
            var tools = new JsonArray();

            tools.Add(CreateFunctionTool(
                "read_selected_range",
                fenceToFrozenSheet
                    ? "Read the frozen Excel selection for this Autopilot task."
                    : "Read the current Excel selection. Prefer read_range with an explicit worksheet and address when no selection is required.",
                EmptyObjectParameters()));
            // list_worksheets and clear_range are left out of the fenced tool set.
            // ExecuteToolAsync refuses them whenever a frozen range exists, whatever schema was
            // sent.
            if (!fenceToFrozenSheet)
            {
                tools.Add(CreateFunctionTool(
                    "list_worksheets",
                    "List worksheet names in the active workbook (excludes CysaFen internal sheets when possible).",
                    EmptyObjectParameters()));
            }

            // Only in the fenced variant is range_address a plain required string. The unfenced
            // variant allows null, which ReadRangeCore treats as "read the used range".
            JsonObject rangeProperties = new JsonObject
            {
                ["worksheet_name"] = CreateTypedProperty("string", fenceToFrozenSheet
                    ? "Must be the frozen task worksheet name."
                    : "Worksheet name, e.g. '1. Invoice Extraction'."),
                ["range_address"] = fenceToFrozenSheet
                    ? CreateTypedProperty("string", "Required A1-style range on the frozen worksheet (e.g. A4:L13 or A2). UsedRange without an address is not allowed.")
                    : CreateTypedProperty(NullableType("string"), "A1-style range such as A4:L13 or A2. Omit to read the worksheet used range (capped)."),
                ["expand_to_table"] = CreateTypedProperty(NullableType("boolean"), "When true, expand the given anchor/range to the contiguous filled CurrentRegion.")
            };
            tools.Add(CreateFunctionTool(
                "read_range",
                fenceToFrozenSheet
                    ? "Read a range on the frozen Autopilot worksheet. Requires an explicit range_address; other worksheets are blocked."
                    : "Read a worksheet range by name without requiring an Excel selection.",
                CreateObjectSchema(rangeProperties, StringArray("worksheet_name", "range_address", "expand_to_table"))));

            if (!fenceToFrozenSheet)
            {
                JsonObject resetProperties = new JsonObject
                {
                    ["worksheet_name"] = CreateTypedProperty("string", null),
                    ["range_address"] = CreateTypedProperty("string", "A1-style range of cells to clear (agent outputs)."),
                    ["clear_values"] = CreateTypedProperty(NullableType("boolean"), "Clear cell values in the range. Defaults to true."),
                    ["clear_snips"] = CreateTypedProperty(NullableType("boolean"), "Remove CysaFen cell links and highlights for cells in the range. Defaults to true."),
                    ["preserve_addresses"] = CreateArrayProperty(CreateTypedProperty("string", null), "Optional cell addresses to skip (e.g. A1 title, A2 prompt).")
                };
                tools.Add(CreateFunctionTool(
                    "clear_range",
                    "Reset agent output in a range: clear values and/or CysaFen snips/links. Use between eval runs. Does not delete worksheets.",
                    CreateObjectSchema(resetProperties, StringArray("worksheet_name", "range_address", "clear_values", "clear_snips", "preserve_addresses"))));
            }

            tools.Add(CreateFunctionTool(
                "list_loaded_documents",
                "List the documents currently selected for this Excel Agent run, including paths, names, and page counts.",
                EmptyObjectParameters()));

            JsonObject getDocumentTextProperties = new JsonObject
            {
                ["document_path"] = CreateTypedProperty("string", "Full document path or display name from list_loaded_documents."),
                ["page"] = CreateTypedProperty(NullableType("integer"), "Optional 1-based page number. Omit to return text from all pages."),
                ["max_chars"] = CreateTypedProperty(NullableType("integer"), "Optional maximum number of characters to return.")
            };
            tools.Add(CreateFunctionTool(
                "get_document_text",
                "Return OCR or embedded text for a document selected for this run. Use this when you need more context from a document.",
                CreateObjectSchema(getDocumentTextProperties, StringArray("document_path", "page", "max_chars"))));

            JsonObject findCandidateProperties = new JsonObject
            {
                ["queries"] = CreateArrayProperty(CreateTypedProperty("string", null), "One or more values to search for, such as invoice numbers, amounts, dates, or batch IDs."),
                ["document_path"] = CreateTypedProperty(NullableType("string"), "Optional specific document path or display name."),
                ["max_results"] = CreateTypedProperty(NullableType("integer"), "Optional maximum number of matches to return.")
            };
            // Agent-driven runs add a target sheet and cell to the search schema and to its
            // required list. The handler reads only queries, document_path and max_results.
            if (agentDriven)
            {
                findCandidateProperties["worksheet_name"] = CreateTypedProperty("string", "Target worksheet whose explicit-evidence search is being recorded.");
                findCandidateProperties["cell_address"] = CreateTypedProperty("string", "Target A1 cell whose explicit-evidence search is being recorded.");
            }
            tools.Add(CreateFunctionTool(
                "find_candidate_matches",
                "Search the documents selected for this run for one or more values and return candidate evidence hits with page and bounding box.",
                CreateObjectSchema(findCandidateProperties, agentDriven ? StringArray("queries", "document_path", "max_results", "worksheet_name", "cell_address") : StringArray("queries", "document_path", "max_results"))));

            // The write tool is offered only when writes are allowed. Agent-driven runs add the
            // disposition fields that ProposeExcelWriteCore stores on the proposal.
            if (includeExcelWrites)
            {
                JsonObject proposeWriteProperties = new JsonObject
                {
                    ["worksheet_name"] = CreateTypedProperty("string", null),
                    ["cell_address"] = CreateTypedProperty("string", null),
                    ["value"] = CreateTypedProperty("string", null),
                    ["reason"] = CreateTypedProperty(NullableType("string"), null),
                    ["source_document_path"] = CreateTypedProperty(NullableType("string"), null),
                    ["source_page"] = CreateTypedProperty(NullableType("integer"), null),
                    ["confidence"] = CreateTypedProperty(NullableType("number"), null)
                };
                if (agentDriven)
                {
                    proposeWriteProperties["disposition"] = CreateTypedProperty("string", "One of: confirmed, filled, corrected, unresolved.");
                    proposeWriteProperties["evidence_coverage"] = CreateTypedProperty("string", "One of: direct, contextual, none.");
                    proposeWriteProperties["previous_value"] = CreateTypedProperty(NullableType("string"), "Required for corrected targets; must match the current cell value.");
                    proposeWriteProperties["previous_formula"] = CreateTypedProperty(NullableType("string"), "Required when replacing an existing formula.");
                    proposeWriteProperties["contextual_explanation"] = CreateTypedProperty(NullableType("string"), "Required for contextual support after explicit-evidence search is exhausted.");
                }
                tools.Add(CreateFunctionTool(
                    "propose_excel_write",
                    agentDriven
                        ? "Record a proposed Excel target disposition and optional cell update. Do not invent a value for unresolved targets."
                        : "Record a proposed Excel cell update. Use this after you decide what should be written to a specific cell. When evidence is missing, still propose an empty value with low confidence.",
                    CreateObjectSchema(
                        proposeWriteProperties,
                        agentDriven
                            ? StringArray("worksheet_name", "cell_address", "value", "reason", "source_document_path", "source_page", "confidence", "disposition", "evidence_coverage", "previous_value", "previous_formula", "contextual_explanation")
                            : StringArray("worksheet_name", "cell_address", "value", "reason", "source_document_path", "source_page", "confidence"))));
            }

            // The bounding box is a nested strict object of four integers. ProposeSnipCore reads
            // each one with ReadRequiredInt.
            JsonObject boundingBoxProperties = new JsonObject
            {
                ["x"] = CreateTypedProperty("integer", null),
                ["y"] = CreateTypedProperty("integer", null),
                ["width"] = CreateTypedProperty("integer", null),
                ["height"] = CreateTypedProperty("integer", null)
            };
            JsonObject proposeSnipProperties = new JsonObject
            {
                ["document_path"] = CreateTypedProperty("string", null),
                ["page"] = CreateTypedProperty("integer", null),
                ["bbox"] = CreateObjectSchema(boundingBoxProperties, StringArray("x", "y", "width", "height")),
                ["worksheet_name"] = CreateTypedProperty("string", null),
                ["cell_address"] = CreateTypedProperty("string", null),
                ["reason"] = CreateTypedProperty(NullableType("string"), null),
                ["matched_text"] = CreateTypedProperty(NullableType("string"), "For snip_type sum: the addend numbers from the document (same digits the formula should use). For other types: the matched evidence text."),
                ["snip_type"] = CreateTypedProperty(NullableType("string"), "Cut style like a human reviewer: text (extraction evidence), error (something wrong), tick (check passed), sum (recompute addends into the cell). Prefer one bbox covering all sum addends."),
                ["confidence"] = CreateTypedProperty(NullableType("number"), null)
            };
            tools.Add(CreateFunctionTool(
                "propose_snip",
                agentDriven
                    ? "Record a proposed CysaFen snip for a document region and target Excel cell. Pair evidence-backed writes with a snip on the same cell. For sum: do not also write Pass — without a write, error writes X, tick writes a check mark, and sum writes a sum formula."
                    : "Record a proposed CysaFen snip for a specific document region and target Excel cell.",
                CreateObjectSchema(proposeSnipProperties, StringArray("document_path", "page", "bbox", "worksheet_name", "cell_address", "reason", "matched_text", "snip_type", "confidence"))));

            // The row-outcome tool is offered only when the run captures outcomes.
            // ExecuteToolAsync refuses it when _captureRowOutcomes is false.
            if (includeRowOutcomes)
            {
                JsonObject proposeRowOutcomeProperties = new JsonObject
                {
                    ["sheet_row_number"] = CreateTypedProperty("integer", null),
                    ["outcome"] = CreateTypedProperty("string", "One of: supported, mismatch, missing_document, ambiguous."),
                    ["message"] = CreateTypedProperty("string", null),
                    ["candidate_document"] = CreateTypedProperty(NullableType("string"), null),
                    ["difference"] = CreateTypedProperty(NullableType("number"), "Signed difference (document value minus sheet value) when this row compares two amounts. Report it even when the difference is within tolerance."),
                    ["confidence"] = CreateTypedProperty(NullableType("number"), null)
                };
                tools.Add(CreateFunctionTool(
                    "propose_row_outcome",
                    "Record a row-level test outcome even when no snip can be proposed.",
                    CreateObjectSchema(proposeRowOutcomeProperties, StringArray("sheet_row_number", "outcome", "message", "candidate_document", "difference", "confidence"))));
            }

            return tools;
        }

        /// <summary>
        /// Each tool is built as a flat function object that carries its name, description, strict
        /// flag and parameter schema.
        /// </summary>
        private static JsonObject CreateFunctionTool(string name, string description, JsonObject parameters)
        {
            return new JsonObject
            {
                ["type"] = "function",
                ["name"] = name,
                ["description"] = description,
                ["strict"] = true,
                ["parameters"] = parameters
            };
        }

        /// <summary>
        /// Example: "integer" becomes ["integer","null"], which lets a strict schema accept an
        /// explicit null in place of a value.
        /// </summary>
        private static JsonArray NullableType(string primaryType)
        {
            return StringArray(primaryType, "null");
        }

        /// <summary>
        /// A null params array gives an empty JSON array, so callers can pass the result straight
        /// in as a "required" list.
        /// </summary>
        private static JsonArray StringArray(params string[] values)
        {
            JsonArray result = new JsonArray();
            if (values == null)
            {
                return result;
            }

            foreach (string value in values)
            {
                result.Add(value);
            }

            return result;
        }

        /// <summary>
        /// This is the schema for tools that take no arguments: an object with no properties,
        /// nothing required and no extras allowed.
        /// </summary>
        private static JsonObject EmptyObjectParameters()
        {
            return CreateObjectSchema(new JsonObject(), new JsonArray());
        }

        /// <summary>
        /// Null properties or a null required list become empty containers. additionalProperties is
        /// set to false so that the strict schema accepts only the listed keys.
        /// </summary>
        private static JsonObject CreateObjectSchema(JsonObject properties, JsonArray required)
        {
            JsonObject schema = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = properties ?? new JsonObject(),
                ["required"] = required ?? new JsonArray()
            };
            schema["additionalProperties"] = false;
            return schema;
        }

        /// <summary>
        /// A null type falls back to "string". The description key is added only when it is not
        /// blank, so passing null leaves it out entirely.
        /// </summary>
        private static JsonObject CreateTypedProperty(string type, string description)
        {
            JsonObject property = new JsonObject
            {
                ["type"] = type ?? "string"
            };
            if (!string.IsNullOrWhiteSpace(description))
            {
                property["description"] = description;
            }

            return property;
        }

        /// <summary>
        /// This is the union-type variant, used for nullable properties. A null array gives an
        /// empty type list.
        /// </summary>
        private static JsonObject CreateTypedProperty(JsonArray types, string description)
        {
            JsonObject property = new JsonObject
            {
                ["type"] = types ?? new JsonArray()
            };
            if (!string.IsNullOrWhiteSpace(description))
            {
                property["description"] = description;
            }

            return property;
        }

        /// <summary>
        /// This builds an array property whose items follow the given element schema. A null item
        /// schema becomes an empty object.
        /// </summary>
        private static JsonObject CreateArrayProperty(JsonObject items, string description)
        {
            JsonObject property = new JsonObject
            {
                ["type"] = "array",
                ["items"] = items ?? new JsonObject()
            };
            if (!string.IsNullOrWhiteSpace(description))
            {
                property["description"] = description;
            }

            return property;
        }

        /// <summary>
        /// Cancellation is checked before any work is done. Exceptions other than cancellation
        /// become an error envelope, so validation messages such as "worksheet_name is required."
        /// and malformed JSON reach the agent as {"ok":false,"error":...} and the run does not
        /// stop. Cancellation is rethrown so the caller can end the run.
        /// </summary>
        public async Task<string> ExecuteToolAsync(string toolName, string argumentsJson, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                // This compares the active workbook's full path with the one captured at
                // construction, ignoring case. With no workbook open, the left side is null and
                // the call is refused.
                if (_documentTableOutput && !string.Equals(_application.ActiveWorkbook?.FullName, _documentTableWorkbookName, StringComparison.OrdinalIgnoreCase))
                {
                    return SerializeError("Activate the task workbook before continuing this document table run.");
                }

                JsonObject arguments = ParseArguments(argumentsJson);
                // A null tool name is treated as empty and falls through to the unknown-tool
                // error.
                switch (toolName ?? string.Empty)
                {
                    case "read_selected_range":
                        return SerializeSuccess(ReadSelectedRangeCore());
                    case "list_worksheets":
                        // Frozen-range runs are not allowed to discover other worksheets.
                        if (_frozenSelectedRange != null)
                        {
                            return SerializeError("list_worksheets is disabled for Autopilot runs with a frozen range.");
                        }
                        return SerializeSuccess(ListWorksheetsCore(_application));
                    case "read_range":
                        return SerializeSuccess(ReadRangeCore(_application, arguments, _frozenSelectedRange));
                    case "clear_range":
                        if (_frozenSelectedRange != null)
                        {
                            // The error text tells the agent to propose blank writes instead,
                            // because clearing cells in a frozen run is refused.
                            return SerializeError("clear_range is disabled for Autopilot runs. Propose blank writes when evidence is missing.");
                        }
                        return SerializeSuccess(ClearRangeCore(_application, _viewer, arguments));
                    case "list_loaded_documents":
                        return SerializeSuccess(ListLoadedDocumentsCore()); 
                    case "get_document_text":
                        // The document handlers wait for embedded text or OCR before reading, so
                        // this call can take up to the OCR timeout.
                        return SerializeSuccess(await GetDocumentTextCoreAsync(arguments, cancellationToken));
                    case "find_candidate_matches":
                        return SerializeSuccess(await FindCandidateMatchesCoreAsync(arguments, cancellationToken));
                    case "propose_excel_write":
                        // The schema may still list this tool, but a run with writes disabled
                        // refuses it here as well.
                        if (!_allowExcelWrites)
                        {
                            return SerializeError("propose_excel_write is disabled for this preset. Propose snips and row outcomes only.");
                        }
                        return SerializeSuccess(ProposeExcelWriteCore(arguments));
                    case "propose_snip":
                        return SerializeSuccess(ProposeSnipCore(arguments));
                    case "propose_row_outcome":
                        if (!_captureRowOutcomes)
                        {
                            return SerializeError("propose_row_outcome is not available for this run.");
                        }
                        return SerializeSuccess(ProposeRowOutcomeCore(arguments));
                    default:
                        return SerializeError("Unknown tool: " + toolName);
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                return SerializeError(ex.Message);
            }
        }

        /// <summary>
        /// The result is built from the stored proposals: writes sorted by worksheet then cell
        /// address as strings, snips in arrival order and outcomes by sheet row. The result lists
        /// hold the same proposal objects that this service keeps, so the later passes that fill in
        /// sources and boxes also change the stored proposals.
        /// </summary>
        public ExcelAgentRunResult BuildRunResult(string prompt, string summary)
        {
            ExcelAgentRunResult result = new ExcelAgentRunResult
            {
                Prompt = prompt ?? string.Empty,
                Summary = summary ?? string.Empty
            };

            // With writes disabled, WriteProposals stays empty. The table-mode check below then
            // always throws, so table runs depend on writes being allowed.
            if (_allowExcelWrites)
            {
                foreach (ExcelAgentWriteProposal proposal in _writeProposals
                    .Values
                    .OrderBy(p => p.WorksheetName)
                    .ThenBy(p => p.CellAddress))
                {
                    result.WriteProposals.Add(proposal);
                }
            }

            foreach (ExcelAgentSnipProposal proposal in _snipProposals)
            {
                result.SnipProposals.Add(proposal);
            }

            foreach (ExcelAgentRowOutcome outcome in _rowOutcomes.OrderBy(o => o.SheetRowNumber))
            {
                result.RowOutcomes.Add(outcome);
            }

            // In table mode the run needs at least one non-blank write outside the header cells.
            // Outside invoice mode it also needs at least one header write. Invoice runs never
            // record header keys, so only the first of these rules applies to them.
            if (_documentTableOutput && ((!_invoiceExtraction && _documentTableHeaderKeys.Count == 0) ||
                !result.WriteProposals.Any(write => write != null &&
                    !_documentTableHeaderKeys.Contains(MakeCellKey(write.WorksheetName, write.CellAddress)) &&
                    !string.IsNullOrWhiteSpace(write.Value))))
            {
                throw new InvalidOperationException("No extracted values were proposed for the document table.");
            }

            // Source inference has to run first so that AddWriteValueCandidateMatches can limit
            // each write's search to its inferred document. The cache must be filled before Expand
            // and AddMissing read it.
            ApplyInferredSourceDocuments(result);
            if (_allowExcelWrites)
            {
                AddWriteValueCandidateMatches(result);
                // Expanding existing snips comes before adding missing ones. AddMissing then sees
                // every cell that already has a snip and skips it.
                ExpandSnipsFromCandidateMatches(result);
                // Snips added here go only into result.SnipProposals and not into _snipProposals,
                // so ProposalVersion does not count them.
                AddMissingSnipsFromCandidateMatches(result);
            }
            // The cache is cleared so that a later BuildRunResult does not reuse hits from this
            // pass. Only new searches can feed the next pass.
            _candidateMatches.Clear();
            return result;
        }

        /// <summary>
        /// Restoring a result replaces the write, snip and outcome state but keeps the candidate
        /// cache and the header-key set. A null result changes nothing.
        /// </summary>
        public void LoadRunResult(ExcelAgentRunResult result)
        {
            if (result == null)
            {
                return;
            }

            _writeProposals.Clear();
            _snipProposals.Clear();
            _snipProposalsByKey.Clear();
            _rowOutcomes.Clear();

            foreach (ExcelAgentWriteProposal proposal in result.WriteProposals ?? new List<ExcelAgentWriteProposal>())
            {
                // Writes with a blank sheet or cell have no key and are dropped. When two writes
                // share a key, the later one wins.
                if (proposal == null || string.IsNullOrWhiteSpace(proposal.WorksheetName) || string.IsNullOrWhiteSpace(proposal.CellAddress))
                {
                    continue;
                }

                _writeProposals[MakeCellKey(proposal.WorksheetName, proposal.CellAddress)] = proposal;
            }

            foreach (ExcelAgentSnipProposal proposal in result.SnipProposals ?? new List<ExcelAgentSnipProposal>())
            {
                if (proposal == null)
                {
                    continue;
                }

                _snipProposals.Add(proposal);
                // Loaded snips are indexed by ProposalId, or by a fresh GUID when the id is null,
                // not by the geometry key. A later propose_snip with the same geometry therefore
                // does not find the loaded snip.
                _snipProposalsByKey[proposal.ProposalId ?? Guid.NewGuid().ToString("N")] = proposal;
            }

            foreach (ExcelAgentRowOutcome outcome in result.RowOutcomes ?? new List<ExcelAgentRowOutcome>())
            {
                if (outcome != null)
                {
                    _rowOutcomes.Add(outcome);
                }
            }

            // The counter restarts at the number of loaded items. For example, 4 writes, 3 snips
            // and 2 outcomes make the next id "write-10" or "snip-10".
            _proposalSequence = _writeProposals.Count + _snipProposals.Count + _rowOutcomes.Count;
        }

        /// <summary>
        /// This only flags a write that already exists for the cell. The key is trimmed and
        /// case-insensitive, and a missing cell is silently ignored.
        /// </summary>
        internal void MarkContextualSupportValidated(string worksheetName, string cellAddress)
        {
            ExcelAgentWriteProposal write;
            if (_writeProposals.TryGetValue(MakeCellKey(worksheetName, cellAddress), out write) && write != null)
            {
                write.ContextualSupportValidated = true;
            }
        }

        /// <summary>
        /// If the Selection is not a Range, for example a selected shape, the active cell is used
        /// instead. With requireContiguousArea set, a multi-area selection returns a snapshot that
        /// carries only a note, with no worksheet, headers or rows, so callers must check for that.
        /// </summary>
        public static ExcelAgentSelectedRangeSnapshot CaptureSelectedRange(
            Excel.Application application,
            bool requireContiguousArea = false,
            bool expandToFilledRegion = false)
        {
            if (application == null)
            {
                return null;
            }

            Excel.Range selection = application.Selection as Excel.Range ?? application.ActiveCell;
            if (selection == null)
            {
                return null;
            }

            if (requireContiguousArea)
            {
                try
                {
                    if (selection.Areas != null && selection.Areas.Count > 1)
                    {
                        return new ExcelAgentSelectedRangeSnapshot
                        {
                            SelectionNote = "Only the first selected area was read."
                        };
                    }
                }
                catch
                {
                }
            }

            Excel.Range area = selection;
            string expandNote = null;
            // The expansion is kept only when the current region has at least two rows. Otherwise
            // the original selection is read as it is.
            if (expandToFilledRegion && TryExpandToFilledRegion(selection, out var expandedArea) && expandedArea != null)
            {
                area = expandedArea;
                expandNote = string.Format(CultureInfo.InvariantCulture, "Expanded selection to the filled contiguous table ({0}).", SafeString(() => area.get_Address(false, false)));
            }

            ExcelAgentSelectedRangeSnapshot snapshot = ReadSelectedRangeFromArea(area);
            if (snapshot != null && expandToFilledRegion)
            {
                // Data rows whose cells are all blank are dropped only when the selection was
                // expanded, because an expanded table can pull in empty lines.
                TrimEmptyBookingRows(snapshot);
                if (!string.IsNullOrWhiteSpace(expandNote))
                {
                    snapshot.SelectionNote = string.IsNullOrWhiteSpace(snapshot.SelectionNote)
                        ? expandNote
                        : expandNote + " " + snapshot.SelectionNote;
                }
            }

            return snapshot;
        }

        /// <summary>
        /// Unlike CaptureSelectedRange, this throws when Excel, the worksheet or the address cannot
        /// be resolved. It also appends the expansion note after any existing note instead of
        /// putting it first.
        /// </summary>
        public static ExcelAgentSelectedRangeSnapshot CaptureNamedRange(Excel.Application application, string worksheetName, string rangeAddress, bool expandToFilledRegion = false)
        {
            if (application == null)
            {
                throw new InvalidOperationException("Excel is not available.");
            }

            Excel.Range area = ResolveWorksheetRangeStatic(application, worksheetName, rangeAddress);
            string expandNote = null;
            if (expandToFilledRegion && TryExpandToFilledRegion(area, out Excel.Range expandedArea) && expandedArea != null)
            {
                area = expandedArea;
                expandNote = string.Format(CultureInfo.InvariantCulture, "Expanded to the filled contiguous table ({0}).", SafeString(() => area.get_Address(false, false)));
            }

            ExcelAgentSelectedRangeSnapshot snapshot = ReadSelectedRangeFromArea(area);
            if (snapshot != null && expandToFilledRegion)
            {
                TrimEmptyBookingRows(snapshot);
            }

            if (snapshot != null && !string.IsNullOrWhiteSpace(expandNote))
            {
                snapshot.SelectionNote = string.IsNullOrWhiteSpace(snapshot.SelectionNote) ? expandNote : snapshot.SelectionNote + " " + expandNote;
            }

            return snapshot;
        }

        /// <summary>
        /// Worksheet names are blank-trimmed. Names starting with "_embedded_" and the three add-in
        /// state sheet names are left out. The active sheet name is empty when the active sheet is
        /// not a worksheet, such as a chart sheet.
        /// </summary>
        private static object ListWorksheetsCore(Excel.Application application)
        {
            if (application == null)
            {
                throw new InvalidOperationException("Excel is not available.");
            }

            Excel.Workbook workbook = application.ActiveWorkbook;
            if (workbook == null)
            {
                throw new InvalidOperationException("No active workbook is open.");
            }

            List<string> names = new List<string>();
            foreach (Excel.Worksheet sheet in workbook.Worksheets)
            {
                if (sheet == null)
                {
                    continue;
                }

                string name = (sheet.Name ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                if (name.StartsWith("_embedded_", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(name, "CysaFen", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(name, "CysaFenState", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(name, "CysaFenDocumentState", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                names.Add(name);
            }

            string active = string.Empty;
            try
            {
                active = (application.ActiveSheet as Excel.Worksheet)?.Name ?? string.Empty;
            }
            catch
            {
                // ignore
            }

            return new
            {
                worksheets = names,
                activeWorksheet = active
            };
        }

        /// <summary>
        /// "range" is accepted as an alias for range_address. Without a frozen range and without an
        /// address, the worksheet's UsedRange address is read instead. Either way CaptureNamedRange
        /// applies the row and column caps.
        /// </summary>
        private static ExcelAgentSelectedRangeSnapshot ReadRangeCore(Excel.Application application, JsonObject arguments, ExcelAgentSelectedRangeSnapshot frozenSelectedRange)
        {
            string worksheetName = ReadRequiredString(arguments, "worksheet_name");
            string rangeAddress = ReadOptionalString(arguments, "range_address") ?? ReadOptionalString(arguments, "range");
            bool expandToTable = ReadOptionalBool(arguments, "expand_to_table") ?? false;

            // A fenced read must name the frozen worksheet, compared trimmed and
            // case-insensitively, and must give an address. The address may be any range on that
            // sheet, not only the frozen range.
            if (frozenSelectedRange != null)
            {
                if (string.IsNullOrWhiteSpace(frozenSelectedRange.WorksheetName) ||
                    !string.Equals(worksheetName.Trim(), frozenSelectedRange.WorksheetName.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("read_range is limited to the frozen Autopilot worksheet (" +
                        (frozenSelectedRange.WorksheetName ?? string.Empty) + ").");
                }

                if (string.IsNullOrWhiteSpace(rangeAddress))
                {
                    throw new InvalidOperationException("range_address is required for Autopilot read_range (UsedRange without an address is not allowed).");
                }
            }
            else if (string.IsNullOrWhiteSpace(rangeAddress))
            {
                Excel.Worksheet sheet = FindWorksheet(application, worksheetName);
                Excel.Range used = null;
                try
                {
                    used = sheet.UsedRange as Excel.Range;
                }
                catch
                {
                    used = null;
                }

                if (used == null)
                {
                    throw new InvalidOperationException("Worksheet has no used range.");
                }

                rangeAddress = SafeString(() => used.get_Address(false, false));
            }

            return CaptureNamedRange(application, worksheetName, rangeAddress, expandToTable);
        }

        /// <summary>
        /// This is the only handler that changes the workbook. For each cell it removes links,
        /// removes matching highlights in loaded documents and empties the value, each step when
        /// its flag allows. Failures on a cell are ignored so the loop goes on. The returned counts
        /// include only cells that were actually changed.
        /// </summary>
        private static object ClearRangeCore(Excel.Application application, ImageViewerControl viewer, JsonObject arguments)
        {
            string worksheetName = ReadRequiredString(arguments, "worksheet_name");
            string rangeAddress = ReadOptionalString(arguments, "range_address") ?? ReadOptionalString(arguments, "range");
            if (string.IsNullOrWhiteSpace(rangeAddress))
            {
                throw new InvalidOperationException("range_address is required.");
            }

            bool clearValues = ReadOptionalBool(arguments, "clear_values") ?? true;
            bool clearSnips = ReadOptionalBool(arguments, "clear_snips") ?? true;
            // Addresses to preserve are compared with each cell's relative address, such as "A1".
            // An absolute form such as "$A$1" matches nothing.
            HashSet<string> preserve = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string addr in ReadStringArray(arguments, "preserve_addresses"))
            {
                if (!string.IsNullOrWhiteSpace(addr))
                {
                    preserve.Add(addr.Trim());
                }
            }

            Excel.Range range = ResolveWorksheetRangeStatic(application, worksheetName, rangeAddress);
            Excel.Workbook workbook = application.ActiveWorkbook;
            string workbookPath = string.Empty;
            try
            {
                workbookPath = workbook?.FullName ?? string.Empty;
            }
            catch
            {
                // ignore
            }

            int valuesCleared = 0;
            int snipsRemoved = 0;
            DocumentManager documentManager = viewer != null && !viewer.IsDisposed ? viewer.DocumentManager : null;

            // Every cell in the range is visited, with no row or column cap. Large ranges
            // therefore make one COM round trip per cell.
            int rows = Math.Max(1, SafeInt(() => range.Rows.Count, 1));
            int columns = Math.Max(1, SafeInt(() => range.Columns.Count, 1));
            for (int r = 1; r <= rows; r++)
            {
                for (int c = 1; c <= columns; c++)
                {
                    Excel.Range cell = range.Cells[r, c] as Excel.Range;
                    if (cell == null)
                    {
                        continue;
                    }

                    string addr = SafeString(() => cell.get_Address(false, false));
                    if (preserve.Contains(addr))
                    {
                        continue;
                    }

                    if (clearSnips)
                    {
                        try
                        {
                            if (CysaFenCellLinkService.Instance.RemoveByCell(cell))
                            {
                                snipsRemoved++;
                            }
                        }
                        catch
                        {
                            // ignore
                        }

                        try
                        {
                            RemoveHighlightsForWorksheetCell(documentManager, workbookPath, worksheetName, addr);
                        }
                        catch
                        {
                            // ignore
                        }
                    }

                    if (clearValues)
                    {
                        try
                        {
                            // Only cells with non-blank display text are emptied and counted. A
                            // cell that shows nothing, even one with a formula, is left as it is.
                            if (!string.IsNullOrWhiteSpace(GetCellDisplayText(cell)))
                            {
                                cell.Value2 = string.Empty;
                                valuesCleared++;
                            }
                        }
                        catch
                        {
                            // ignore
                        }
                    }
                }
            }

            // Link removals are flushed to the workbook once, after the loop, and not after each
            // cell.
            if (clearSnips && workbook != null)
            {
                try
                {
                    CysaFenCellLinkService.Instance.Flush(workbook);
                }
                catch
                {
                    // ignore
                }
            }

            try
            {
                if (viewer != null && !viewer.IsDisposed)
                {
                    viewer.RequestHighlightGeometryRefresh();
                }
            }
            catch
            {
                // ignore
            }

            return new
            {
                worksheet = worksheetName,
                range = rangeAddress,
                valuesCleared,
                snipsRemoved,
                clearValues,
                clearSnips
            };
        }

        /// <summary>
        /// This scans every document in the manager, not just the run documents. It removes
        /// highlights whose normalized workbook path, worksheet and raw cell address all match,
        /// ignoring case. It walks backwards so that RemoveAt does not skip the entry after a
        /// removed one.
        /// </summary>
        private static void RemoveHighlightsForWorksheetCell(DocumentManager documentManager, string workbookPath, string worksheetName, string cellAddress)
        {
            if (documentManager == null || string.IsNullOrWhiteSpace(cellAddress))
            {
                return;
            }

            string normalizedBook = NormalizeWorkbookPath(workbookPath);
            string sheet = worksheetName ?? string.Empty;
            string cell = cellAddress ?? string.Empty;
            for (int i = 0; i < documentManager.Count; i++)
            {
                DocumentEntry doc = documentManager.GetDocument(i);
                if (doc == null || doc.Highlights == null || doc.Highlights.Count == 0)
                {
                    continue;
                }

                for (int h = doc.Highlights.Count - 1; h >= 0; h--)
                {
                    HighlightEntry highlight = doc.Highlights[h];
                    if (highlight == null)
                    {
                        continue;
                    }

                    if (!string.Equals(NormalizeWorkbookPath(highlight.WorkbookPath), normalizedBook, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    if (!string.Equals(highlight.WorksheetName ?? string.Empty, sheet, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    if (!string.Equals(highlight.CellAddress ?? string.Empty, cell, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    doc.Highlights.RemoveAt(h);
                }
            }
        }

        /// <summary>
        /// The path is resolved to a full path so that the highlight's stored path and the
        /// workbook's FullName compare in the same form. If resolving fails, the trimmed input is
        /// returned, and blank input gives an empty string.
        /// </summary>
        private static string NormalizeWorkbookPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return string.Empty;
            }

            try
            {
                return Path.GetFullPath(path);
            }
            catch
            {
                return path.Trim();
            }
        }

        /// <summary>
        /// Only the active workbook is searched. Names must match exactly apart from case, and a
        /// miss throws with the name in the message.
        /// </summary>
        private static Excel.Worksheet FindWorksheet(Excel.Application application, string worksheetName)
        {
            if (application == null)
            {
                throw new InvalidOperationException("Excel is not available.");
            }

            Excel.Workbook workbook = application.ActiveWorkbook;
            if (workbook == null)
            {
                throw new InvalidOperationException("No active workbook is open.");
            }

            foreach (Excel.Worksheet candidate in workbook.Worksheets)
            {
                string name = candidate == null ? string.Empty : (candidate.Name ?? string.Empty);
                if (string.Equals(name, worksheetName ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                {
                    return candidate;
                }
            }

            throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "Worksheet '{0}' was not found.", worksheetName));
        }

        /// <summary>
        /// A COM failure on a bad address is turned into an InvalidOperationException that names
        /// the address and the sheet. ExecuteToolAsync can then report it as a readable error.
        /// </summary>
        private static Excel.Range ResolveWorksheetRangeStatic(Excel.Application application, string worksheetName, string rangeAddress)
        {
            if (string.IsNullOrWhiteSpace(rangeAddress))
            {
                throw new InvalidOperationException("range_address is required.");
            }

            Excel.Worksheet worksheet = FindWorksheet(application, worksheetName);
            try
            {
                return worksheet.get_Range(rangeAddress);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "Could not resolve range '{0}' on '{1}': {2}", rangeAddress, worksheetName, ex.Message));
            }
        }

        /// <summary>
        /// The region grows from the top-left cell of the first area to its CurrentRegion. It must
        /// have at least a header row and one data row. For example, a lone filled cell gives a 1x1
        /// region, so the method returns false and the caller keeps the original range. Any COM
        /// exception also returns false.
        /// </summary>
        private static bool TryExpandToFilledRegion(Excel.Range selection, out Excel.Range expanded)
        {
            expanded = null;
            if (selection == null)
            {
                return false;
            }

            try
            {
                Excel.Range area = selection;
                try
                {
                    if (selection.Areas != null && selection.Areas.Count > 1)
                    {
                        area = (selection.Areas[1] as Excel.Range) ?? selection;
                    }
                }
                catch
                {
                    // keep selection
                }

                Excel.Range anchor = area.Cells[1, 1] as Excel.Range ?? area;
                Excel.Range region = anchor.CurrentRegion;
                if (region == null)
                {
                    return false;
                }

                int rows = SafeInt(() => region.Rows.Count, 0);
                int columns = SafeInt(() => region.Columns.Count, 0);
                if (rows < 2 || columns < 1)
                {
                    return false;
                }

                expanded = region;
                return true;
            }
            catch
            {
                expanded = null;
                return false;
            }
        }

        /// <summary>
        /// Rows are removed from last to first so that the indexes stay valid. Header cells are not
        /// touched, and a row with no cells counts as empty.
        /// </summary>
        private static void TrimEmptyBookingRows(ExcelAgentSelectedRangeSnapshot snapshot)
        {
            if (snapshot == null || snapshot.Rows == null || snapshot.Rows.Count == 0)
            {
                return;
            }

            for (int i = snapshot.Rows.Count - 1; i >= 0; i--)
            {
                ExcelAgentSelectedRow row = snapshot.Rows[i];
                if (row == null || row.Cells == null || row.Cells.Count == 0)
                {
                    snapshot.Rows.RemoveAt(i);
                    continue;
                }

                bool any = row.Cells.Any(cell => cell != null && !string.IsNullOrWhiteSpace(cell.Value));
                if (!any)
                {
                    snapshot.Rows.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// A frozen run gets a deep copy, so callers cannot change the stored snapshot. Otherwise
        /// the live selection is read without expansion or row trimming.
        /// </summary>
        private ExcelAgentSelectedRangeSnapshot ReadSelectedRangeCore()
        {
            if (_frozenSelectedRange != null)
            {
                return CloneSelectedRangeSnapshot(_frozenSelectedRange);
            }

            return ReadSelectedRangeFromArea(_application.Selection as Excel.Range ?? _application.ActiveCell);
        }

        /// <summary>
        /// The Headers, Rows and SuggestedOutputSlots lists of the source are iterated directly, so
        /// they must not be null. Null rows, cells and slots are skipped rather than copied.
        /// </summary>
        private static ExcelAgentSelectedRangeSnapshot CloneSelectedRangeSnapshot(ExcelAgentSelectedRangeSnapshot source)
        {
            if (source == null)
            {
                return null;
            }

            ExcelAgentSelectedRangeSnapshot clone = new ExcelAgentSelectedRangeSnapshot
            {
                WorksheetName = source.WorksheetName,
                RangeAddress = source.RangeAddress,
                SelectionNote = source.SelectionNote,
                Assumption = source.Assumption,
                OutputMode = source.OutputMode,
                OutputNote = source.OutputNote,
                AnchorCellAddress = source.AnchorCellAddress
            };

            foreach (string header in source.Headers)
            {
                clone.Headers.Add(header);
            }

            foreach (ExcelAgentSelectedRow row in source.Rows)
            {
                if (row == null)
                {
                    continue;
                }

                ExcelAgentSelectedRow rowClone = new ExcelAgentSelectedRow
                {
                    SheetRowNumber = row.SheetRowNumber
                };
                foreach (ExcelAgentSelectedCell cell in row.Cells)
                {
                    if (cell == null)
                    {
                        continue;
                    }

                    rowClone.Cells.Add(new ExcelAgentSelectedCell
                    {
                        ColumnIndex = cell.ColumnIndex,
                        Header = cell.Header,
                        Address = cell.Address,
                        Value = cell.Value
                    });
                }

                clone.Rows.Add(rowClone);
            }

            foreach (ExcelAgentOutputSlot slot in source.SuggestedOutputSlots)
            {
                if (slot == null)
                {
                    continue;
                }

                clone.SuggestedOutputSlots.Add(new ExcelAgentOutputSlot
                {
                    SlotIndex = slot.SlotIndex,
                    HeaderCellAddress = slot.HeaderCellAddress,
                    ValueCellAddress = slot.ValueCellAddress,
                    ExistingHeader = slot.ExistingHeader,
                    CurrentValue = slot.CurrentValue
                });
            }

            return clone;
        }

        /// <summary>
        /// The snapshot is built from the first area only. If there are several rows, or a single
        /// row with several columns, the first row becomes the headers and the rows below become
        /// data rows. A lone cell is read as one data row under the header "Column 1". Reading
        /// stops at the row and column caps.
        /// </summary>
        private static ExcelAgentSelectedRangeSnapshot ReadSelectedRangeFromArea(Excel.Range selection)
        {
            ExcelAgentSelectedRangeSnapshot snapshot = new ExcelAgentSelectedRangeSnapshot
            {
                Assumption = "If more than one row is selected, the first selected row is treated as the header row. If only a single anchor cell is selected, use the suggested output slots to create a two-row table starting at that cell."
            };

            if (selection == null)
            {
                snapshot.SelectionNote = "No active Excel selection was found.";
                return snapshot;
            }

            Excel.Range area = selection;
            try
            {
                if (selection.Areas != null && selection.Areas.Count > 1)
                {
                    area = selection.Areas[1] ?? selection;
                    snapshot.SelectionNote = "Only the first selected area was read.";
                }
            }
            catch
            {
            }

            // If the COM count fails, one row or column is assumed, so at least the top-left cell
            // is read.
            int totalRows = Math.Max(1, SafeInt(() => area.Rows.Count, 1));
            int totalColumns = Math.Max(1, SafeInt(() => area.Columns.Count, 1));
            int rowCount = Math.Min(totalRows, MaxSelectionRows);
            int

               columnCount = Math.Min(totalColumns, MaxSelectionColumns);

            if (rowCount < totalRows || columnCount < totalColumns)
            {
                string truncatedNote = string.Format(CultureInfo.InvariantCulture, "Selection truncated to {0} rows and {1} columns.", rowCount, columnCount);
                snapshot.SelectionNote = string.IsNullOrWhiteSpace(snapshot.SelectionNote)
                    ? truncatedNote
                    : snapshot.SelectionNote + " " + truncatedNote;
            }

            Excel.Worksheet worksheet = area.Worksheet;
            snapshot.WorksheetName = SafeString(() => worksheet == null ? string.Empty : worksheet.Name);
            snapshot.RangeAddress = SafeString(() => area.get_Address(false, false));
            snapshot.AnchorCellAddress = SafeString(() =>
            {
                Excel.Range firstCell = area.Cells[1, 1] as Excel.Range;
                return firstCell == null ? string.Empty : firstCell.get_Address(false, false);
            });
            // Examples: A1 alone has no header row; A1:C1 is a header row with no data; A1:C5
            // gives a header in row 1 and data rows 2 to 5.
            bool hasHeaderRow = rowCount > 1 || (rowCount == 1 && columnCount > 1);

            for (int columnIndex = 1; columnIndex <= columnCount; columnIndex++)
            {
                // Headers are taken from the display text. Blank headers become "Column n" with
                // the 1-based column number, and duplicate headers are kept as they are.
                string header = hasHeaderRow
                    ? GetCellDisplayText(area.Cells[1, columnIndex] as Excel.Range)
                    : "Column " + columnIndex.ToString(CultureInfo.InvariantCulture);
                if (string.IsNullOrWhiteSpace(header))
                {
                    header = "Column " + columnIndex.ToString(CultureInfo.InvariantCulture);
                }

                snapshot.Headers.Add(header.Trim());
            }

            int firstDataRow = hasHeaderRow ? 2 : 1;
            for (int rowIndex = firstDataRow; rowIndex <= rowCount; rowIndex++)
            {
                ExcelAgentSelectedRow row = new ExcelAgentSelectedRow
                {
                    SheetRowNumber = SafeInt(() =>
                    {
                        Excel.Range firstCell = area.Cells[rowIndex, 1] as Excel.Range;
                        return firstCell == null ? 0 : firstCell.Row;
                    }, 0)
                };

                for (int columnIndex = 1; columnIndex <= columnCount; columnIndex++)
                {
                    Excel.Range cell = area.Cells[rowIndex, columnIndex] as Excel.Range;
                    row.Cells.Add(new ExcelAgentSelectedCell
                    {
                        ColumnIndex = columnIndex,
                        Header = snapshot.Headers[columnIndex - 1],
                        Address = SafeString(() => cell.get_Address(false, false)),
                        Value = GetCellDisplayText(cell)
                    });
                }

                snapshot.Rows.Add(row);
            }

            // This is reached only when the header row used up every read row, for example when
            // A1:C1 is selected.
            if (snapshot.Rows.Count == 0 && rowCount > 0)
            {
                snapshot.SelectionNote = string.IsNullOrWhiteSpace(snapshot.SelectionNote)
                    ? "Only a header row was selected."
                    : snapshot.SelectionNote + " Only a header row was selected.";
            }

            PopulateSuggestedOutputPlan(snapshot, worksheet, area, rowCount, columnCount);

            return snapshot;
        }

        /// <summary>
        /// OcrPagesLoaded counts the OCR pages loaded so far, so the number can go up as OCR goes
        /// on. HasEmbeddedText is true from the document flag or from any loaded embedded page.
        /// </summary>
        private List<ExcelAgentDocumentSummary> ListLoadedDocumentsCore()
        {
            List<ExcelAgentDocumentSummary> results = new List<ExcelAgentDocumentSummary>();
            DocumentEntry current = GetCurrentDocument();

            foreach (DocumentEntry document in _runDocuments)
            {
                if (document == null)
                {
                    continue;
                }

                results.Add(new ExcelAgentDocumentSummary
                {
                    DisplayName = document.DisplayName,
                    DocumentPath = document.OriginalPath,
                    DocumentType = document.Type.ToString(),
                    PageCount = document.PageCount,
                    HasEmbeddedText = document.HasEmbeddedText || document.PageEmbeddedTextData.Count > 0,
                    OcrPagesLoaded = document.PageOcrData.Count,
                    IsCurrentDocument = SameDocument(document, current)
                });
            }

            return results;
        }

        /// <summary>
        /// Suggested output slots come in three modes. A single cell gets 12 header/value pairs
        /// running right from it. A single row gets one slot per column, with the value in the row
        /// below. A larger selection gets header cells in its first row and value cells in the row
        /// just after it, which is the first data row.
        /// </summary>
        private static void PopulateSuggestedOutputPlan(ExcelAgentSelectedRangeSnapshot snapshot, Excel.Worksheet worksheet, Excel.Range area, int rowCount, int columnCount)
        {
            if (snapshot == null || worksheet == null || area == null)
            {
                return;
            }

            // The anchor is the first area's top-left row and column. It falls back to 1 when COM
            // fails.
            int anchorRow = SafeInt(() => area.Row, 1);
            int anchorColumn = SafeInt(() => area.Column, 1);
            if (rowCount <= 0 || columnCount <= 0)
            {
                return;
            }

            if (rowCount == 1 && columnCount == 1)
            {
                snapshot.OutputMode = "anchored_table";
                snapshot.OutputNote = "Only a single anchor cell is selected. Use the suggested_output_slots to create a two-row table starting at the anchor cell: write field labels to header_cell_address and the corresponding values to value_cell_address.";

                for (int offset = 0; offset < DefaultAnchorOutputColumns; offset++)
                {
                    // Example: anchor C5 gives slots C5/C6, D5/D6 and so on up to N5/N6. No
                    // existing header is filled in for them.
                    snapshot.SuggestedOutputSlots.Add(BuildOutputSlot(worksheet, anchorRow, anchorColumn + offset, anchorRow + 1, anchorColumn + offset, offset + 1, null));
                }

                return;
            }

            if (rowCount == 1)
            {
                snapshot.OutputMode = "header_row_selected";
                snapshot.OutputNote = "A single header row is selected. Use the suggested_output_slots to write values into the row directly below the existing headers.";

                for (int offset = 0; offset < columnCount; offset++)
                {
                    string existingHeader = snapshot.Headers.Count > offset ? snapshot.Headers[offset] : null;
                    snapshot.SuggestedOutputSlots.Add(BuildOutputSlot(worksheet, anchorRow, anchorColumn + offset, anchorRow + 1, anchorColumn + offset, offset + 1, existingHeader));
                }

                return;
            }

            snapshot.OutputMode = "selected_rows";
            snapshot.OutputNote = "Use the selected data-row cell addresses for value writes. The suggested_output_slots correspond to the first writable row under the selected headers.";

            // These value cells fall in the first selected data row, so CurrentValue holds
            // whatever that row already contains.
            int firstDataRow = anchorRow + 1;
            for (int offset = 0; offset < columnCount; offset++)
            {
                string existingHeader = snapshot.Headers.Count > offset ? snapshot.Headers[offset] : null;
                snapshot.SuggestedOutputSlots.Add(BuildOutputSlot(worksheet, anchorRow, anchorColumn + offset, firstDataRow, anchorColumn + offset, offset + 1, existingHeader));
            }
        }

        /// <summary>
        /// Both addresses are relative, such as "C6". CurrentValue is the value cell's display
        /// text, and a null header is stored as an empty string.
        /// </summary>
        private static ExcelAgentOutputSlot BuildOutputSlot(Excel.Worksheet worksheet, int headerRow, int headerColumn, int valueRow, int valueColumn, int slotIndex, string existingHeader)
        {
            Excel.Range headerCell = worksheet.Cells[headerRow, headerColumn] as Excel.Range;
            Excel.Range valueCell = worksheet.Cells[valueRow, valueColumn] as Excel.Range;
            return new ExcelAgentOutputSlot
            {
                SlotIndex = slotIndex,
                HeaderCellAddress = SafeString(() => headerCell.get_Address(false, false)),
                ValueCellAddress = SafeString(() => valueCell.get_Address(false, false)),
                ExistingHeader = existingHeader ?? string.Empty,
                CurrentValue = GetCellDisplayText(valueCell)
            };
        }

        /// <summary>
        /// The document is resolved by path or name and its text is awaited before reading. Pages
        /// are read in order against one shared character budget. Embedded text is used where it is
        /// non-blank, and OCR text otherwise.
        /// </summary>
        private async Task<ExcelAgentDocumentTextResult> GetDocumentTextCoreAsync(JsonObject arguments, CancellationToken cancellationToken)
        {
            string identifier = ReadRequiredString(arguments, "document_path");
            int? requestedPage = ReadOptionalInt(arguments, "page");
            int maxChars = ReadOptionalInt(arguments, "max_chars") ?? DefaultDocumentTextChars;
            if (maxChars <= 0)
            {
                maxChars = DefaultDocumentTextChars;
            }

            DocumentEntry document = await ResolveDocumentAsync(identifier, cancellationToken);
            ExcelAgentDocumentTextResult result = new ExcelAgentDocumentTextResult
            {
                DocumentPath = document.OriginalPath,
                DisplayName = document.DisplayName
            };

            int pageCount = Math.Max(1, document.PageCount);
            // A requested page below 1 is read as page 1. A page above the count is skipped, which
            // leaves no pages and ends in the "No OCR or embedded text" error.
            IEnumerable<int> pages = requestedPage.HasValue
                ? new[] { Math.Max(1, requestedPage.Value) }
                : Enumerable.Range(1, pageCount);

            int remainingChars = maxChars;
            foreach (int page in pages)
            {
                if (page < 1 || page > pageCount)
                {
                    continue;
                }

                cancellationToken.ThrowIfCancellationRequested();
                OcrData data = GetPreferredPageData(document, page);
                if (data == null)
                {
                    continue;
                }

                string text = (data.GetFullText() ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(text))
                {
                    continue;
                }

                bool truncated = false;
                // Example: with a budget of 8000, page 1 has 5000 characters and page 2 has 4000.
                // Page 2 is cut to 3000, Truncated is set and the loop stops.
                if (text.Length > remainingChars)
                {
                    text = text.Substring(0, Math.Max(0, remainingChars));
                    truncated = true;
                    result.Truncated = true;
                }

                result.Pages.Add(new ExcelAgentPageText
                {
                    Page = page,
                    Source = document.GetEmbeddedTextData(page) != null && HasPageText(document.GetEmbeddedTextData(page))
                        ? "embedded_text"
                        : "ocr",
                    Text = text,
                    CharacterCount = text.Length
                });

                remainingChars -= text.Length;
                // When a page uses up the budget exactly, the loop stops but Truncated stays
                // false, even if later pages have text.
                if (remainingChars <= 0 || truncated)
                {
                    break;
                }
            }

            if (result.Pages.Count == 0)
            {
                throw new InvalidOperationException("No OCR or embedded text is available for the requested document.");
            }

            return result;
        }

        /// <summary>
        /// The queries array must be present and non-empty. Entries that are not strings become
        /// empty and are dropped, and the rest are trimmed and deduplicated ignoring case. If no
        /// query remains, the result is an empty list rather than an error. Documents are searched
        /// one at a time after their text is ready.
        /// </summary>
        private async Task<List<ExcelAgentCandidateMatch>> FindCandidateMatchesCoreAsync(JsonObject arguments, CancellationToken cancellationToken)
        {
            JsonArray rawQueries = arguments?["queries"] as JsonArray;
            if (rawQueries == null || rawQueries.Count == 0)
            {
                throw new InvalidOperationException("At least one query is required.");
            }

            int maxResults = ReadOptionalInt(arguments, "max_results") ?? DefaultCandidateLimit;
            if (maxResults <= 0)
            {
                maxResults = DefaultCandidateLimit;
            }

            string identifier = ReadOptionalString(arguments, "document_path");
            List<DocumentEntry> targetDocuments = new List<DocumentEntry>();
            if (!string.IsNullOrWhiteSpace(identifier))
            {
                targetDocuments.Add(await ResolveDocumentAsync(identifier, cancellationToken));
            }
            else
            {
                targetDocuments.AddRange(_runDocuments.Where(doc => doc != null));
            }

            List<string> queries = rawQueries
                .Select(node => GetJsonNodeString(node))
                .Select(q => q.Trim())
                .Where(q => !string.IsNullOrWhiteSpace(q))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            List<ExcelAgentCandidateMatch> results = new List<ExcelAgentCandidateMatch>();
            foreach (DocumentEntry document in targetDocuments)
            {
                cancellationToken.ThrowIfCancellationRequested();
                await EnsureDocumentSearchReadyAsync(document, cancellationToken);

                foreach (string query in queries)
                {
                    // Direct search results become matches of type "direct". A document falls back
                    // to loose matching only for a query that had no direct hit in that document.
                    List<ExcelAgentCandidateMatch> matches = document.Search(query, false, 0)
                        .Select(match => BuildCandidateMatch(document, query, match, "direct"))
                        .Where(match => match != null)
                        .ToList();

                    if (matches.Count == 0)
                    {
                        matches.AddRange(BuildLooseMatches(document, query));
                    }

                    results.AddRange(matches);
                }
            }

            // The ranking sorts by score, descending, then by display name and page. Hits are
            // grouped by query, document, page, box corner and match type. GroupBy keeps the order
            // of first appearance and each group's first element, so each kept hit is the
            // best-scored of its group. The list is then cut to maxResults.
            List<ExcelAgentCandidateMatch> finalized = results
                .OrderByDescending(result => result.Score)
                .ThenBy(result => result.DisplayName)
                .ThenBy(result => result.Page)
                .GroupBy(result => string.Format(CultureInfo.InvariantCulture, "{0}|{1}|{2}|{3}|{4}|{5}",
                    result.Query ?? string.Empty,
                    result.DocumentPath ?? string.Empty,
                    result.Page,
                    result.BoundingBox?.X ?? 0,
                    result.BoundingBox?.Y ?? 0,
                    result.MatchType ?? string.Empty),
                    StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .Take(maxResults)
                .ToList();

            // Only hits with a bounding box go into the cache, since BuildRunResult needs a box to
            // build a snip.
            foreach (ExcelAgentCandidateMatch candidate in finalized)
            {
                if (candidate != null && candidate.BoundingBox != null)
                {
                    _candidateMatches.Add(candidate);
                }
            }

            return finalized;
        }

        /// <summary>
        /// A source document is filled in only for writes that have none, using the document names
        /// found in the target's worksheet row. Writes already carrying a source are left
        /// unchanged.
        /// </summary>
        private void ApplyInferredSourceDocuments(ExcelAgentRunResult result)
        {
            if (result == null || result.WriteProposals == null || _runDocuments.Count == 0)
            {
                return;
            }

            foreach (ExcelAgentWriteProposal write in result.WriteProposals)
            {
                if (write == null || !string.IsNullOrWhiteSpace(write.SourceDocumentPath))
                {
                    continue;
                }

                string inferred = TryInferSourceDocumentPathForWrite(write);
                if (!string.IsNullOrWhiteSpace(inferred))
                {
                    write.SourceDocumentPath = inferred;
                }
            }
        }

        /// <summary>
        /// The target is resolved with the same fencing as proposals, and any failure returns null.
        /// Each non-blank cell in the target's row is compared with every run document. A document
        /// replaces the current best only with a strictly higher score, so on a tie the earlier
        /// column and the earlier document win.
        /// </summary>
        private string TryInferSourceDocumentPathForWrite(ExcelAgentWriteProposal write)
        {
            if (write == null || string.IsNullOrWhiteSpace(write.WorksheetName) || string.IsNullOrWhiteSpace(write.CellAddress))
            {
                return null;
            }

            Excel.Range target;
            try
            {
                target = ResolveWorksheetCell(write.WorksheetName, write.CellAddress);
            }
            catch
            {
                return null;
            }

            Excel.Worksheet worksheet = null;
            try
            {
                worksheet = target.Worksheet;
            }
            catch
            {
            }

            if (worksheet == null)
            {
                return null;
            }

            int row;
            try
            {
                row = target.Row;
            }
            catch
            {
                return null;
            }

            // The scan runs to the last used column, capped at 80. For example, a UsedRange of
            // C1:H20 gives 3 + 6 - 1 = 8. If UsedRange fails, 30 columns are scanned.
            int maxColumn = 30;
            try
            {
                Excel.Range used = worksheet.UsedRange;
                if (used != null)
                {
                    maxColumn = Math.Min(80, Math.Max(1, used.Column + used.Columns.Count - 1));
                }
            }
            catch
            {
            }

            DocumentEntry bestDocument = null;
            int bestScore = 0;
            for (int column = 1; column <= maxColumn; column++)
            {
                string cellText;
                try
                {
                    cellText = GetCellDisplayText(worksheet.Cells[row, column] as Excel.Range);
                }
                catch
                {
                    cellText = string.Empty;
                }

                if (string.IsNullOrWhiteSpace(cellText))
                {
                    continue;
                }

                foreach (DocumentEntry document in _runDocuments)
                {
                    int score = ScoreDocumentHint(cellText, document);
                    if (score > bestScore)
                    {
                        bestScore = score;
                        bestDocument = document;
                    }
                }
            }

            // A score of 60 or more is needed. Exact name matches score 100, and a cell that is
            // part of the full path or name scores 50 + length, capped at 89. Example: a
            // 12-character fragment scores 62, but a fragment shorter than 10
            // characters is ignored.
            return bestScore >= 60 && bestDocument != null ? bestDocument.OriginalPath : null;
        }

        /// <summary>
        /// Before comparing, the cell text loses any directory and its last extension and is
        /// reduced to lowercase letters and digits. Names are compared the same way. For example,
        /// "Invoice_0042.pdf" and a display name of "Invoice 0042.PDF" both become "invoice0042"
        /// and score 100. Numbers lose their last dot part too, so "1,234.56" becomes "1234".
        /// </summary>
        private static int ScoreDocumentHint(string cellText, DocumentEntry document)
        {
            if (string.IsNullOrWhiteSpace(cellText) || document == null)
            {
                return 0;
            }

            string normalizedCell;
            try
            {
                normalizedCell = NormalizeEvidenceText(System.IO.Path.GetFileNameWithoutExtension(cellText));
            }
            catch (ArgumentException)
            {
                normalizedCell = NormalizeEvidenceText(cellText);
            }
            string normalizedDisplay = NormalizeEvidenceText(System.IO.Path.GetFileNameWithoutExtension(document.DisplayName ?? string.Empty));
            string normalizedPath = NormalizeEvidenceText(System.IO.Path.GetFileNameWithoutExtension(document.OriginalPath ?? string.Empty));
            string normalizedFullPath = NormalizeEvidenceText(document.OriginalPath ?? string.Empty);
            if (string.IsNullOrWhiteSpace(normalizedCell))
            {
                return 0;
            }

            // Exact matches are checked first, against the display name and then against the file
            // name. Containment in the full path, the display name or the file name follows, so an
            // exact hit is never scored as partial.
            if (!string.IsNullOrWhiteSpace(normalizedDisplay) && normalizedCell == normalizedDisplay)
            {
                return 100;
            }

            if (!string.IsNullOrWhiteSpace(normalizedPath) && normalizedCell == normalizedPath)
            {
                return 100;
            }

            if (!string.IsNullOrWhiteSpace(normalizedFullPath) && normalizedFullPath.Contains(normalizedCell))
            {
                return Math.Min(89, DefaultCandidateLimit + normalizedCell.Length);
            }

            if (!string.IsNullOrWhiteSpace(normalizedDisplay) && normalizedDisplay.Contains(normalizedCell))
            {
                return Math.Min(89, DefaultCandidateLimit + normalizedCell.Length);
            }

            if (!string.IsNullOrWhiteSpace(normalizedPath) && normalizedPath.Contains(normalizedCell))
            {
                return Math.Min(89, DefaultCandidateLimit + normalizedCell.Length);
            }

            return 0;
        }

        /// <summary>
        /// Each non-blank, non-header write is searched for in its source document, or in every run
        /// document when it has no source. The search uses queries taken from the write's value,
        /// with type "write_value". Text that is already loaded is searched as it is, without
        /// waiting for readiness. Hits are added to the cache without deduplication.
        /// </summary>
        private void AddWriteValueCandidateMatches(ExcelAgentRunResult result)
        {
            if (result == null || result.WriteProposals == null)
            {
                return;
            }

            foreach (ExcelAgentWriteProposal write in result.WriteProposals)
            {
                if (write == null || string.IsNullOrWhiteSpace(write.Value) || _documentTableHeaderKeys.Contains(MakeCellKey(write.WorksheetName, write.CellAddress)))
                {
                    continue;
                }

                foreach (DocumentEntry document in _runDocuments.Where(document => document != null).Where(document => string.IsNullOrWhiteSpace(write.SourceDocumentPath) || SameDocumentPathOrName(write.SourceDocumentPath, document.OriginalPath, document.DisplayName)).ToList())
                {
                    foreach (string query in BuildWriteEvidenceQueries(write.Value))
                    {
                        List<ExcelAgentCandidateMatch> matches = document.Search(query, false, 0)
                            .Where(match => !write.SourcePage.HasValue || write.SourcePage.Value <= 0 || match.PageIndex == write.SourcePage.Value)
                            .Select(match => BuildCandidateMatch(document, query, match, "write_value"))
                            .Where(match => match != null && match.BoundingBox != null)
                            .ToList();

                        if (matches.Count == 0)
                        {
                            matches.AddRange(BuildLooseMatches(document, query)
                                .Where(match => !write.SourcePage.HasValue || write.SourcePage.Value <= 0 || match.Page == write.SourcePage.Value));
                        }

                        _candidateMatches.AddRange(matches);
                    }
                }
            }
        }

        /// <summary>
        /// The value is split on ';', '|' and line breaks, and each part is expanded into queries.
        /// Queries are trimmed of edge punctuation, must have at least 3 characters and are
        /// deduplicated ignoring case, up to 16 unique queries. For example, "Invoice: INV-2041;
        /// Total 1,250.00" gives "Invoice: INV-2041", "INV-2041", "Total 1,250.00" and "1,250.00".
        /// </summary>
        private static IEnumerable<string> BuildWriteEvidenceQueries(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                yield break;
            }

            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string rawPart in value.Split(new[] { ';', '|', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string part = rawPart.Trim();
                if (string.IsNullOrWhiteSpace(part))
                {
                    continue;
                }

                foreach (string candidate in BuildQueriesForWritePart(part))
                {
                    string trimmed = candidate.Trim().Trim(',', '.', ':');
                    if (trimmed.Length < 3 || !seen.Add(trimmed))
                    {
                        continue;
                    }

                    yield return trimmed;
                    if (seen.Count >= 16)
                    {
                        yield break;
                    }
                }
            }
        }

        /// <summary>
        /// This yields the whole part, then the text after its first colon, then each
        /// space-separated token that contains a digit and is at least 4 characters long after
        /// punctuation is trimmed. Words without digits, such as "Total", are not searched on their
        /// own.
        /// </summary>
        private static IEnumerable<string> BuildQueriesForWritePart(string part)
        {
            if (string.IsNullOrWhiteSpace(part))
            {
                yield break;
            }

            yield return part;

            int colonIndex = part.IndexOf(':');
            if (colonIndex >= 0 && colonIndex < part.Length - 1)
            {
                string afterColon = part.Substring(colonIndex + 1).Trim();
                if (!string.IsNullOrWhiteSpace(afterColon))
                {
                    yield return afterColon;
                }
            }

            foreach (string piece in part.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string cleaned = piece.Trim().Trim(',', '.', ':');
                if (cleaned.Any(char.IsDigit) && cleaned.Length >= 4)
                {
                    yield return cleaned;
                }
            }
        }

        /// <summary>
        /// A snip is handled only if it has a box and a write exists for the same cell. The best
        /// evidence group is looked for in the snip's own document and page. If one is found, the
        /// agent's box is replaced with the evidence box, and the matched text is filled in only
        /// when it was blank.
        /// </summary>
        private void ExpandSnipsFromCandidateMatches(ExcelAgentRunResult result)
        {
            if (result == null || result.SnipProposals == null || result.WriteProposals == null || _candidateMatches.Count == 0)
            {
                return;
            }

            foreach (ExcelAgentSnipProposal snip in result.SnipProposals)
            {
                if (snip == null || snip.BoundingBox == null)
                {
                    continue;
                }

                var matchingWrite = result.WriteProposals.FirstOrDefault(proposal =>
                    proposal != null &&
                    string.Equals(MakeCellKey(proposal.WorksheetName, proposal.CellAddress), MakeCellKey(snip.WorksheetName, snip.CellAddress), StringComparison.OrdinalIgnoreCase));
                if (matchingWrite == null)
                {
                    continue;
                }

                var selectedGroup = FindBestCandidateGroupForWrite(matchingWrite, snip.DocumentPath, snip.Page);
                if (selectedGroup == null || selectedGroup.Matches.Count == 0)
                {
                    continue;
                }

                Rectangle combined = BuildEvidenceBoundingBox(matchingWrite, selectedGroup.Matches);
                // An empty rectangle means none of the group's hits had a usable box, so the
                // agent's original box is kept.
                if (combined == Rectangle.Empty)
                {
                    continue;
                }

                snip.BoundingBox = ExcelAgentBoundingBox.FromRectangle(combined);
                if (string.IsNullOrWhiteSpace(snip.MatchedText))
                {
                    snip.MatchedText = BuildMatchedTextSummary(selectedGroup.Matches);
                }
            }
        }

        /// <summary>
        /// This adds a snip for each written cell that still has none, using the best evidence
        /// group in any document. Header cells and cells with blank values are skipped, since blank
        /// values find no group. Each target is added to the set straight away, so a cell can get
        /// only one generated snip.
        /// </summary>
        private void AddMissingSnipsFromCandidateMatches(ExcelAgentRunResult result)
        {
            if (result == null || result.WriteProposals == null || _candidateMatches.Count == 0)
            {
                return;
            }

            HashSet<string> existingSnipTargets = new HashSet<string>(
                result.SnipProposals
                    .Where(snip => snip != null)
                    .Select(snip => MakeCellKey(snip.WorksheetName, snip.CellAddress)),
                StringComparer.OrdinalIgnoreCase);

            foreach (ExcelAgentWriteProposal write in result.WriteProposals)
            {
                if (write == null)
                {
                    continue;
                }

                string key = MakeCellKey(write.WorksheetName, write.CellAddress);
                if (_documentTableHeaderKeys.Contains(key) || existingSnipTargets.Contains(key))
                {
                    continue;
                }

                var selectedGroup = FindBestCandidateGroupForWrite(write, null, null);
                if (selectedGroup == null || selectedGroup.Matches.Count == 0)
                {
                    continue;
                }

                Rectangle combined = BuildEvidenceBoundingBox(write, selectedGroup.Matches);
                result.SnipProposals.Add(new ExcelAgentSnipProposal
                {
                    ProposalId = NextProposalId("snip"),
                    DocumentPath = selectedGroup.DocumentPath,
                    Page = Math.Max(1, selectedGroup.Page),
                    BoundingBox = ExcelAgentBoundingBox.FromRectangle(combined),
                    WorksheetName = write.WorksheetName,
                    CellAddress = write.CellAddress,
                    Reason = string.IsNullOrWhiteSpace(write.Reason) ? "Matched evidence for the proposed Excel Agent write." : write.Reason,
                    MatchedText = BuildMatchedTextSummary(selectedGroup.Matches),
                    Confidence = write.Confidence > 0 ? write.Confidence : selectedGroup.Score
                });
                existingSnipTargets.Add(key);
            }
        }

        /// <summary>
        /// Hits that can support the write, optionally limited to one document and page, are
        /// grouped by document and page. Each group keeps its 8 most specific hits, while its Score
        /// adds up every hit in the group. Groups rank by matching the write's source document,
        /// then its source page, then hit count, then total score.
        /// </summary>
        private CandidateEvidenceGroup FindBestCandidateGroupForWrite(ExcelAgentWriteProposal write, string preferredDocumentPath, int? preferredPage)
        {
            string normalizedValue = NormalizeEvidenceText(write?.Value);
            if (string.IsNullOrWhiteSpace(normalizedValue))
            {
                return null;
            }

            List<ExcelAgentCandidateMatch> compatible = _candidateMatches
                .Where(match => CandidateCanSupportWrite(write, match, normalizedValue))
                .Where(match => string.IsNullOrWhiteSpace(preferredDocumentPath) || SameDocumentPathOrName(preferredDocumentPath, match))
                .Where(match => !preferredPage.HasValue || preferredPage.Value <= 0 || match.Page == preferredPage.Value)
                .ToList();

            return compatible
                .GroupBy(match => (match.DocumentPath ?? string.Empty) + "|" + match.Page.ToString(CultureInfo.InvariantCulture), StringComparer.OrdinalIgnoreCase)
                .Select(group => new CandidateEvidenceGroup
                {
                    DocumentPath = group.First().DocumentPath,
                    Page = group.First().Page,
                    Matches = group
                        .OrderByDescending(match => MatchSpecificity(write, match))
                        .ThenByDescending(match => match.Score)
                        .ThenBy(match => match.BoundingBox?.Y ?? 0)
                        .ThenBy(match => match.BoundingBox?.X ?? 0)
                        .Take(8)
                        .ToList(),
                    Score = group.Sum(match => Math.Max(0.0, match.Score))
                })
                .OrderByDescending(group => SourceDocumentMatchesWrite(write, group.DocumentPath) ? 1 : 0)
                .ThenByDescending(group => write.SourcePage.HasValue && group.Page == write.SourcePage.Value ? 1 : 0)
                .ThenByDescending(group => group.Matches.Count)
                .ThenByDescending(group => group.Score)
                .FirstOrDefault();
        }

        /// <summary>
        /// A hit qualifies when it has a box, belongs to the write's source document (any document
        /// if there is none) and lies on the source page when a positive page is given. Its
        /// normalized query, matched text or element text must also contain the normalized value or
        /// be contained in it. For example, "Total: 1,250.00" becomes "total125000", which contains
        /// the query "1,250.00" once normalized to "125000".
        /// </summary>
        private static bool CandidateCanSupportWrite(ExcelAgentWriteProposal write, ExcelAgentCandidateMatch match, string normalizedValue)
        {
            if (write == null || match == null || match.BoundingBox == null)
            {
                return false;
            }

            if (!SourceMatchesWrite(write, match))
            {
                return false;
            }

            if (write.SourcePage.HasValue && write.SourcePage.Value > 0 && match.Page != write.SourcePage.Value)
            {
                return false;
            }

            string normalizedQuery = NormalizeEvidenceText(match.Query);
            string normalizedMatchedText = NormalizeEvidenceText(match.MatchedText);
            string normalizedElementText = NormalizeEvidenceText(match.ElementText);
            return EvidenceTextOverlaps(normalizedValue, normalizedQuery)
                || EvidenceTextOverlaps(normalizedValue, normalizedMatchedText)
                || EvidenceTextOverlaps(normalizedValue, normalizedElementText);
        }

        /// <summary>
        /// The score is the length of the longest normalized matched text or query that appears
        /// inside the normalized value. For the value "Invoice INV-2041", the query "Invoice:
        /// INV-2041" scores 14 and "INV-2041" scores 7, so the fuller hit ranks first.
        /// </summary>
        private static int MatchSpecificity(ExcelAgentWriteProposal write, ExcelAgentCandidateMatch match)
        {
            string normalizedValue = NormalizeEvidenceText(write?.Value);
            string normalizedMatchedText = NormalizeEvidenceText(match?.MatchedText);
            string normalizedQuery = NormalizeEvidenceText(match?.Query);

            int matchedTextScore = !string.IsNullOrWhiteSpace(normalizedMatchedText) && normalizedValue.Contains(normalizedMatchedText)
                ? normalizedMatchedText.Length
                : 0;
            int queryScore = !string.IsNullOrWhiteSpace(normalizedQuery) && normalizedValue.Contains(normalizedQuery)
                ? normalizedQuery.Length
                : 0;
            return Math.Max(matchedTextScore, queryScore);
        }

        /// <summary>
        /// Usable boxes are ranked by specificity, score and position. A value with a single part
        /// takes the top hit's box. A multi-part value takes the union of the boxes of up to 6
        /// distinct evidence keys, and falls back to the top box when that union is too sparse. The
        /// result is always padded.
        /// </summary>
        private static Rectangle BuildEvidenceBoundingBox(ExcelAgentWriteProposal write, IEnumerable<ExcelAgentCandidateMatch> matches)
        {
            List<ExcelAgentCandidateMatch> ordered = (matches ?? Enumerable.Empty<ExcelAgentCandidateMatch>())
                .Where(match => match != null && match.BoundingBox != null && match.BoundingBox.ToRectangle() != Rectangle.Empty)
                .OrderByDescending(match => MatchSpecificity(write, match))
                .ThenByDescending(match => match.Score)
                .ThenBy(match => match.BoundingBox.Y)
                .ThenBy(match => match.BoundingBox.X)
                .ToList();
            if (ordered.Count == 0)
            {
                return Rectangle.Empty;
            }

            if (!ShouldUseCombinedEvidenceBox(write?.Value))
            {
                return PadEvidenceRectangle(ordered.First().BoundingBox.ToRectangle());
            }

            Rectangle current = Rectangle.Empty;
            long evidenceArea = 0;
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ExcelAgentCandidateMatch match in ordered)
            {
                string key = BuildEvidenceKey(match);
                if (!seen.Add(key))
                {
                    continue;
                }

                Rectangle next = match.BoundingBox.ToRectangle();
                current = current == Rectangle.Empty ? next : Rectangle.Union(current, next);
                // The summed areas of the separate boxes are kept so that IsEvidenceUnionTooLarge
                // can tell how much of the union is empty space.
                evidenceArea += Math.Max(1, next.Width) * Math.Max(1, next.Height);
                if (seen.Count >= 6)
                {
                    break;
                }
            }

            if (IsEvidenceUnionTooLarge(current, evidenceArea))
            {
                return PadEvidenceRectangle(ordered.First().BoundingBox.ToRectangle());
            }

            return PadEvidenceRectangle(current);
        }

        /// <summary>
        /// A combined box is used when the value has a list separator or a line break, contains " /
        /// ", or has more than one colon. For example, "INV-1; INV-2" and "Date: x Ref: y" combine,
        /// while "Total: 1,250.00" does not.
        /// </summary>
        private static bool ShouldUseCombinedEvidenceBox(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            return value.Count(ch => ch == ';' || ch == '|' || ch == '\r' || ch == '\n') > 0
                || value.IndexOf(" / ", StringComparison.Ordinal) >= 0
                || value.Count(ch => ch == ':') > 1;
        }

        /// <summary>
        /// A union is rejected only when both conditions hold: it covers more than 12 times the
        /// boxes' own area, and it is wider than 900 or taller than 320 page units. For example,
        /// two 100x20 boxes (4000 in total) inside a 1000x400 union (400000) fail both tests, so
        /// the top box is used.
        /// </summary>
        private static bool IsEvidenceUnionTooLarge(Rectangle rect, long evidenceArea)
        {
            if (rect == Rectangle.Empty || evidenceArea <= 0)
            {
                return false;
            }

            long bboxArea = (long)Math.Max(1, rect.Width) * Math.Max(1, rect.Height);
            bool areaTooLarge = bboxArea > evidenceArea * 12L;
            bool dimensionsTooLarge = rect.Width > 900 || rect.Height > 320;
            return areaTooLarge && dimensionsTooLarge;
        }

        /// <summary>
        /// Hits are keyed by normalized query first, then matched text, then element text. Repeated
        /// hits of the same query count once, so only the highest-ranked box for each query joins
        /// the union.
        /// </summary>
        private static string BuildEvidenceKey(ExcelAgentCandidateMatch match)
        {
            string key = NormalizeEvidenceText(match?.Query);
            if (!string.IsNullOrWhiteSpace(key))
            {
                return key;
            }

            key = NormalizeEvidenceText(match?.MatchedText);
            if (!string.IsNullOrWhiteSpace(key))
            {
                return key;
            }

            return NormalizeEvidenceText(match?.ElementText);
        }

        /// <summary>
        /// The box grows by 8 units on each side, with the left and top edges clamped at 0. For
        /// example, (5,100,40,12) becomes (0,92,56,28).
        /// </summary>
        private static Rectangle PadEvidenceRectangle(Rectangle rect)
        {
            if (rect == Rectangle.Empty)
            {
                return rect;
            }

            const int padding = 8;
            return new Rectangle(
                Math.Max(0, rect.X - padding),
                Math.Max(0, rect.Y - padding),
                Math.Max(1, rect.Width + (padding * 2)),
                Math.Max(1, rect.Height + (padding * 2)));
        }

        /// <summary>
        /// Matched text is used first and element text only when matched text is null. Blank
        /// entries are dropped, duplicates are removed ignoring case, and at most 6 entries are
        /// joined with "; ".
        /// </summary>
        private static string BuildMatchedTextSummary(IEnumerable<ExcelAgentCandidateMatch> matches)
        {
            return string.Join(
                "; ",
                (matches ?? Enumerable.Empty<ExcelAgentCandidateMatch>())
                    .Where(match => match != null)
                    .Select(match => (match.MatchedText ?? match.ElementText ?? string.Empty).Trim())
                    .Where(text => !string.IsNullOrWhiteSpace(text))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Take(6));
        }

        /// <summary>
        /// A write with no source accepts hits from any document.
        /// </summary>
        private static bool SourceMatchesWrite(ExcelAgentWriteProposal write, ExcelAgentCandidateMatch match)
        {
            string source = write?.SourceDocumentPath ?? string.Empty;
            if (string.IsNullOrWhiteSpace(source))
            {
                return true;
            }

            return SameDocumentPathOrName(source, match);
        }

        private static bool SourceDocumentMatchesWrite(ExcelAgentWriteProposal write, string documentPath)
        {
            string source = write?.SourceDocumentPath ?? string.Empty;
            if (string.IsNullOrWhiteSpace(source))
            {
                return true;
            }

            return SameDocumentPathOrName(source, documentPath, null);
        }

        private static bool SameDocumentPathOrName(string source, ExcelAgentCandidateMatch match)
        {
            return SameDocumentPathOrName(source, match?.DocumentPath, match?.DisplayName);
        }

        /// <summary>
        /// A blank source matches everything. Otherwise the source must equal the full path or the
        /// display name, or its file name must equal the display name or the path's file name, all
        /// ignoring case. For example, "a.pdf" matches "D:\x\a.pdf", so two documents with the same
        /// file name in different folders both match.
        /// </summary>
        private static bool SameDocumentPathOrName(string source, string documentPath, string displayName)
        {
            if (string.IsNullOrWhiteSpace(source))
            {
                return true;
            }

            string sourceName = System.IO.Path.GetFileName(source);
            string pathName = System.IO.Path.GetFileName(documentPath ?? string.Empty);
            return string.Equals(source, documentPath ?? string.Empty, StringComparison.OrdinalIgnoreCase)
                || string.Equals(source, displayName ?? string.Empty, StringComparison.OrdinalIgnoreCase)
                || (!string.IsNullOrWhiteSpace(sourceName) && string.Equals(sourceName, displayName ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                || (!string.IsNullOrWhiteSpace(sourceName) && string.Equals(sourceName, pathName ?? string.Empty, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Containment is checked in both directions, and a blank string on either side never
        /// overlaps. A short piece of evidence therefore supports a longer value, and the other way
        /// round.
        /// </summary>
        private static bool EvidenceTextOverlaps(string normalizedValue, string normalizedEvidence)
        {
            if (string.IsNullOrWhiteSpace(normalizedValue) || string.IsNullOrWhiteSpace(normalizedEvidence))
            {
                return false;
            }

            return normalizedValue.Contains(normalizedEvidence) || normalizedEvidence.Contains(normalizedValue);
        }

        /// <summary>
        /// Only letters and digits are kept, lowercased. For example, "INV-2041 / $1,250.00"
        /// becomes "inv2041125000", so spacing, punctuation and currency signs do not matter in
        /// comparisons.
        /// </summary>
        private static string NormalizeEvidenceText(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            StringBuilder sb = new StringBuilder(value.Length);
            foreach (char ch in value)
            {
                if (char.IsLetterOrDigit(ch))
                {
                    sb.Append(char.ToLowerInvariant(ch));
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// The steps run in order: read the arguments, resolve and fence the target cell, apply the
        /// invoice and table-row checks, record header cells, and then insert or update the
        /// proposal for that cell. On an update every field is overwritten, including with null
        /// when an argument is left out.
        /// </summary>
        private ExcelAgentWriteProposal ProposeExcelWriteCore(JsonObject arguments)
        {
            string worksheetName = ReadRequiredString(arguments, "worksheet_name");
            string cellAddress = ReadRequiredString(arguments, "cell_address");
            string disposition = (ReadOptionalString(arguments, "disposition") ?? string.Empty).Trim().ToLowerInvariant();
            // An unresolved or absent disposition may leave the value empty. Every other
            // disposition needs a non-blank value.
            string value = string.IsNullOrEmpty(disposition) || string.Equals(disposition, "unresolved", StringComparison.Ordinal)
                ? ReadOptionalString(arguments, "value") ?? string.Empty
                : ReadRequiredString(arguments, "value");

            Excel.Range target = ResolveWorksheetCell(worksheetName, cellAddress);
            // Invoice runs refuse to replace a non-blank cell with a different value. The check
            // compares trimmed text of Value2 with ordinal comparison, so a cell holding 1250
            // accepts "1250" but rejects "1,250.00".
            if (_invoiceExtraction && target.Value2 != null && !string.IsNullOrWhiteSpace(Convert.ToString(target.Value2, CultureInfo.CurrentCulture)) && !string.Equals(Convert.ToString(target.Value2, CultureInfo.CurrentCulture).Trim(), value.Trim(), StringComparison.Ordinal))
            {
                throw new InvalidOperationException("This invoice cell already has a value. Keep it and propose evidence only.");
            }

            string sourceDocumentPath = ReadOptionalString(arguments, "source_document_path");
            // For a data row, the expected document is found by position. For example, with a
            // start row of 3, row 5 maps to index 1, the second document. ResolveWorksheetCell has
            // already kept the row inside the frozen rows, so the index stays in range.
            if (_documentTableOutput && target.Row > _outputStartRow)
            {
                DocumentEntry expected = _runDocuments[target.Row - _outputStartRow - 1];
                string expectedPath = expected.OriginalPath ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(sourceDocumentPath) && !string.Equals(sourceDocumentPath, expectedPath, StringComparison.OrdinalIgnoreCase) && !string.Equals(sourceDocumentPath, Path.GetFileName(expectedPath), StringComparison.OrdinalIgnoreCase) && !string.Equals(sourceDocumentPath, expected.DisplayName, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("The source document does not match this output row.");
                }

                // Once a given source passes the check, it is replaced by the expected document's
                // full path, so every table write names its row's document.
                sourceDocumentPath = expectedPath;
            }
            string key = MakeCellKey(worksheetName, cellAddress);
            // Header-row writes are remembered so that the evidence passes skip them and
            // BuildRunResult can confirm headers were written.
            if (_documentTableOutput && target.Row == _outputStartRow && !_invoiceExtraction)
            {
                _documentTableHeaderKeys.Add(key);
            }
            // A re-proposal for a cell keeps the first proposal's id and the sheet and cell
            // spelling it was first stored with.
            if (!_writeProposals.TryGetValue(key, out ExcelAgentWriteProposal proposal))
            {
                proposal = new ExcelAgentWriteProposal
                {
                    ProposalId = NextProposalId("write"),
                    WorksheetName = worksheetName,
                    CellAddress = cellAddress
                };
                _writeProposals[key] = proposal;
            }

            proposal.Value = value;
            proposal.Reason = ReadOptionalString(arguments, "reason");
            proposal.SourceDocumentPath = sourceDocumentPath;
            proposal.SourcePage = ReadOptionalInt(arguments, "source_page");
            proposal.Confidence = ReadOptionalDouble(arguments, "confidence") ?? 0;
            proposal.Disposition = disposition;
            proposal.EvidenceCoverage = ReadOptionalString(arguments, "evidence_coverage");
            proposal.PreviousValue = ReadOptionalString(arguments, "previous_value");
            proposal.PreviousFormula = ReadOptionalString(arguments, "previous_formula");
            proposal.ContextualExplanation = ReadOptionalString(arguments, "contextual_explanation");
            return proposal;
        }

        /// <summary>
        /// The document is resolved without waiting for its text, because only the path is needed.
        /// A missing page defaults to 1 and values below 1 are raised to 1. The bounding box must
        /// be present with all four integers. Its values are not checked against the page size.
        /// </summary>
        private ExcelAgentSnipProposal ProposeSnipCore(JsonObject arguments)
        {
            string identifier = ReadRequiredString(arguments, "document_path");
            DocumentEntry document = ResolveDocumentSync(identifier);
            string worksheetName = ReadRequiredString(arguments, "worksheet_name");
            string cellAddress = ReadRequiredString(arguments, "cell_address");
            int page = Math.Max(1, ReadOptionalInt(arguments, "page") ?? 1);
            JsonObject bboxObject = arguments["bbox"] as JsonObject;
            if (bboxObject == null)
            {
                throw new InvalidOperationException("bbox is required.");
            }

            Excel.Range target = ResolveWorksheetCell(worksheetName, cellAddress);
            // In table mode, evidence must target a data row, and the snip's document must be the
            // one belonging to that row.
            if (_documentTableOutput && (target.Row == _outputStartRow || !string.Equals(document.OriginalPath, _runDocuments[target.Row - _outputStartRow - 1].OriginalPath, StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException("Evidence must link to a value cell on its document's row.");
            }
            ExcelAgentSnipProposal proposal = new ExcelAgentSnipProposal
            {
                ProposalId = NextProposalId("snip"),
                DocumentPath = document.OriginalPath,
                Page = page,
                BoundingBox = new ExcelAgentBoundingBox
                {
                    X = ReadRequiredInt(bboxObject, "x"),
                    Y = ReadRequiredInt(bboxObject, "y"),
                    Width = ReadRequiredInt(bboxObject, "width"),
                    Height = ReadRequiredInt(bboxObject, "height")
                },
                WorksheetName = worksheetName,
                CellAddress = cellAddress,
                Reason = ReadOptionalString(arguments, "reason"),
                MatchedText = ReadOptionalString(arguments, "matched_text"),
                SnipType = AgentSnipTypes.Normalize(ReadOptionalString(arguments, "snip_type")),
                Confidence = ReadOptionalDouble(arguments, "confidence") ?? 0
            };

            // The key combines the document, page, target cell and exact box. An identical repeat
            // returns the first proposal unchanged, so a new reason, type or confidence on the
            // repeat is not stored.
            string dedupeKey = string.Join("|",
                proposal.DocumentPath ?? string.Empty,
                proposal.Page.ToString(CultureInfo.InvariantCulture),
                proposal.WorksheetName ?? string.Empty,
                proposal.CellAddress ?? string.Empty,
                proposal.BoundingBox.X.ToString(CultureInfo.InvariantCulture),
                proposal.BoundingBox.Y.ToString(CultureInfo.InvariantCulture),
                proposal.BoundingBox.Width.ToString(CultureInfo.InvariantCulture),
                proposal.BoundingBox.Height.ToString(CultureInfo.InvariantCulture));
            if (_snipProposalsByKey.TryGetValue(dedupeKey, out ExcelAgentSnipProposal existing))
            {
                return existing;
            }

            _snipProposalsByKey[dedupeKey] = proposal;
            _snipProposals.Add(proposal);
            return proposal;
        }

        /// <summary>
        /// The outcome is lowercased and must be one of the four listed values, and a message is
        /// required. Any earlier outcome for the same sheet row is replaced. The row number is not
        /// checked against the selection.
        /// </summary>
        private ExcelAgentRowOutcome ProposeRowOutcomeCore(JsonObject arguments)
        {
            int sheetRowNumber = ReadRequiredInt(arguments, "sheet_row_number");
            string outcome = (ReadRequiredString(arguments, "outcome") ?? string.Empty).Trim().ToLowerInvariant();
            if (outcome != "supported" && outcome != "mismatch" && outcome != "missing_document" && outcome != "ambiguous")
            {
                throw new InvalidOperationException("outcome must be one of: supported, mismatch, missing_document, ambiguous.");
            }

            ExcelAgentRowOutcome result = new ExcelAgentRowOutcome
            {
                SheetRowNumber = sheetRowNumber,
                Outcome = outcome,
                Message = ReadRequiredString(arguments, "message"),
                CandidateDocument = ReadOptionalString(arguments, "candidate_document"),
                Difference = ReadOptionalDouble(arguments, "difference"),
                Confidence = ReadOptionalDouble(arguments, "confidence") ?? 0
            };

            _rowOutcomes.RemoveAll(existing => existing != null && existing.SheetRowNumber == sheetRowNumber);
            _rowOutcomes.Add(result);
            return result;
        }

        /// <summary>
        /// The document is resolved by name first, then its searchable text is awaited, so lookup
        /// errors come before any wait.
        /// </summary>
        private async Task<DocumentEntry> ResolveDocumentAsync(string identifier, CancellationToken cancellationToken)
        {
            DocumentEntry document = ResolveDocumentSync(identifier);
            await EnsureDocumentSearchReadyAsync(document, cancellationToken);
            return document;
        }

        /// <summary>
        /// For each document in run order, the identifier is compared with the full path, then the
        /// display name, then its own file name is compared with the display name. The first
        /// document that matches any of these wins. An earlier document matching by display name
        /// therefore beats a later one matching by exact path.
        /// </summary>
        private DocumentEntry ResolveDocumentSync(string identifier)
        {
            if (string.IsNullOrWhiteSpace(identifier))
            {
                throw new InvalidOperationException("A document path or name is required.");
            }

            foreach (DocumentEntry candidate in _runDocuments)
            {
                if (candidate == null)
                {
                    continue;
                }

                if (string.Equals(candidate.OriginalPath ?? string.Empty, identifier, StringComparison.OrdinalIgnoreCase))
                {
                    return candidate;
                }

                if (string.Equals(candidate.DisplayName ?? string.Empty, identifier, StringComparison.OrdinalIgnoreCase))
                {
                    return candidate;
                }

                string fileNamePart = Path.GetFileName(identifier);
                if (!string.IsNullOrWhiteSpace(fileNamePart) &&
                    string.Equals(candidate.DisplayName ?? string.Empty, fileNamePart, StringComparison.OrdinalIgnoreCase))
                {
                    return candidate;
                }
            }

            throw new InvalidOperationException("Document not found in the documents selected for this Excel Agent run: " + identifier);
        }

        /// <summary>
        /// A PDF gets a short wait for embedded text, and failures are ignored. If any page of the
        /// document has text, it counts as ready. Otherwise OCR loading is raced against the
        /// timeout. An OCR result is awaited again so its errors surface. When the delay wins,
        /// cancellation is rethrown, and without cancellation a TimeoutException is thrown unless
        /// text appeared in the meantime.
        /// </summary>
        private async Task EnsureDocumentSearchReadyAsync(DocumentEntry document, CancellationToken cancellationToken)
        {
            if (document == null)
            {
                throw new ArgumentNullException(nameof(document));
            }

            cancellationToken.ThrowIfCancellationRequested();

            if (document.IsPdf)
            {
                try
                {
                    await _documentManager.WaitForEmbeddedTextAsync(document, EmbeddedTextWaitTimeout).ConfigureAwait(false);
                }
                catch
                {
                }
            }

            // One page with text is enough to go on, so other pages may still have no text when
            // searching starts.
            if (HasAnySearchableText(document))
            {
                return;
            }

            Task ocrTask = _documentManager.EnsureOcrDataLoadedAsync(document, false, true, null, true);
            // The delay task shares the cancellation token. Cancelling ends the wait at once, and
            // the check below turns that into an OperationCanceledException.
            Task completed = await Task.WhenAny(ocrTask, Task.Delay(OcrReadinessTimeout, cancellationToken)).ConfigureAwait(false);
            if (completed == ocrTask)
            {
                await ocrTask.ConfigureAwait(false);
                if (HasAnySearchableText(document))
                {
                    return;
                }

                throw new InvalidOperationException("No OCR or embedded text is available for the requested document. Try running a normal Text Cut on the image first to confirm OCR is working.");
            }

            cancellationToken.ThrowIfCancellationRequested();
            if (!HasAnySearchableText(document))
            {
                throw new TimeoutException("Timed out while preparing document text. Try running OCR or opening the document in CysaFen first, then run Excel Agent again.");
            }
        }

        /// <summary>
        /// Embedded text is used when it is non-blank, and OCR data otherwise. OCR data may be null
        /// when that page has not been processed.
        /// </summary>
        private OcrData GetPreferredPageData(DocumentEntry document, int page)
        {
            OcrData embedded = document.GetEmbeddedTextData(page);
            if (embedded != null && !string.IsNullOrWhiteSpace(embedded.GetFullText()))
            {
                return embedded;
            }

            return document.GetOcrData(page);
        }

        private static bool HasAnySearchableText(DocumentEntry document)
        {
            if (document == null)
            {
                return false;
            }

            if (document.PageEmbeddedTextData.Values.Any(HasPageText))
            {
                return true;
            }

            if (document.PageOcrData.Values.Any(HasPageText))
            {
                return true;
            }

            return false;
        }

        private static bool HasPageText(OcrData data)
        {
            return data != null && !string.IsNullOrWhiteSpace(data.GetFullText());
        }

        /// <summary>
        /// This returns null when the viewer's index lies outside the manager's list, for example
        /// when no document is open.
        /// </summary>
        private DocumentEntry GetCurrentDocument()
        {
            int index = _viewer.CurrentDocumentIndex;
            if (index < 0 || index >= _documentManager.Count)
            {
                return null;
            }

            return _documentManager.GetDocument(index);
        }

        /// <summary>
        /// If either document has a path, only the paths are compared, so a document with a path
        /// never equals one without. Display names are compared only when both paths are blank.
        /// </summary>
        private static bool SameDocument(DocumentEntry left, DocumentEntry right)
        {
            if (ReferenceEquals(left, right))
            {
                return true;
            }

            if (left == null || right == null)
            {
                return false;
            }

            string leftPath = left.OriginalPath ?? string.Empty;
            string rightPath = right.OriginalPath ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(leftPath) || !string.IsNullOrWhiteSpace(rightPath))
            {
                return string.Equals(leftPath, rightPath, StringComparison.OrdinalIgnoreCase);
            }

            return string.Equals(left.DisplayName ?? string.Empty, right.DisplayName ?? string.Empty, StringComparison.OrdinalIgnoreCase);
        }

/// <summary>
/// The box covers just the matched substring when a partial box is available, and the whole text
/// element otherwise. Hits score 0.99 when the matched text equals the query, 0.93 when the element
/// text contains the query verbatim, and 0.88 otherwise. Loose hits score 0.72, so they rank below
/// every direct hit.
/// </summary>
private ExcelAgentCandidateMatch BuildCandidateMatch(DocumentEntry document, string query, SearchResult searchResult, string matchType)
        {
            if (document == null || searchResult == null || searchResult.TextElement == null || searchResult.TextElement.Bbox == null)
            {
                return null;
            }

            Rectangle rect = searchResult.TextElement.GetPartialBoundingBox(searchResult.MatchStartIndex, searchResult.MatchLength) ?? ToRectangle(searchResult.TextElement.Bbox);

            string matchedText = searchResult.MatchedText;
            if (string.IsNullOrWhiteSpace(matchedText))
            {
                matchedText = searchResult.TextElement.Text;
            }

            double score = string.Equals(matchedText?.Trim(), query?.Trim(), StringComparison.OrdinalIgnoreCase)
                ? 0.99
                : 0.88;
            if (score < 0.99 && !string.IsNullOrWhiteSpace(searchResult.TextElement.Text) && searchResult.TextElement.Text.IndexOf(query ?? string.Empty, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                score = 0.93;
            }

            return new ExcelAgentCandidateMatch
            {
                Query = query,
                DocumentPath = document.OriginalPath,
                DisplayName = document.DisplayName,
                Page = searchResult.PageIndex,
                MatchedText = matchedText,
                ElementText = searchResult.TextElement.Text,
                BoundingBox = ExcelAgentBoundingBox.FromRectangle(rect),
                Score = score,
                MatchType = matchType
            };
        }

        /// <summary>
        /// Each element's text is checked on its own, reduced to lowercase letters and digits. For
        /// example, the query "INV-2041" matches an element reading "Invoice No. INV 2041". A value
        /// split across two elements is not found. The sequence is lazy, so the pages are read only
        /// when the caller enumerates it.
        /// </summary>
        private IEnumerable<ExcelAgentCandidateMatch> BuildLooseMatches(DocumentEntry document, string query)
        {
            string normalizedQuery = NormalizeLooseMatch(query);
            if (string.IsNullOrWhiteSpace(normalizedQuery))
            {
                yield break;
            }

            for (int page = 1; page <= Math.Max(1, document.PageCount); page++)
            {
                OcrData data = GetPreferredPageData(document, page);
                if (data == null || data.TextElements == null)
                {
                    continue;
                }

                foreach (TextElement element in data.TextElements)
                {
                    if (element?.Bbox == null || string.IsNullOrWhiteSpace(element.Text))
                    {
                        continue;
                    }

                    string normalizedText = NormalizeLooseMatch(element.Text);
                    if (string.IsNullOrWhiteSpace(normalizedText) || !normalizedText.Contains(normalizedQuery))
                    {
                        continue;
                    }

                    Rectangle rect = ToRectangle(element.Bbox);
                    string matchedText = element.Text;
                    // When the element can locate the query's span, the box shrinks to that span
                    // and the matched text becomes the exact substring. Otherwise the whole
                    // element's box and text are kept.
                    if (element.TryGetLooseMatchSpan(query, out int matchStartIndex, out int matchLength, out string exactMatchedText))
                    {
                        rect = element.GetPartialBoundingBox(matchStartIndex, matchLength) ?? rect;
                        matchedText = exactMatchedText;
                    }

                    yield return new ExcelAgentCandidateMatch
                    {
                        Query = query,
                        DocumentPath = document.OriginalPath,
                        DisplayName = document.DisplayName,
                        Page = page,
                        MatchedText = matchedText,
                        ElementText = element.Text,
                        BoundingBox = ExcelAgentBoundingBox.FromRectangle(rect),
                        Score = 0.72,
                        MatchType = "loose"
                    };
                }
            }
        }

        private static Rectangle ToRectangle(BoundingBox boundingBox)
        {
            if (boundingBox == null)
            {
                return Rectangle.Empty;
            }

            (float x1, float x3, float y1, float y3) = boundingBox.GetBounds();
            // Coordinates are truncated to integers, and width and height are at least 1. For
            // example, x1 10.7 and x3 50.2 give x 10 and width 39.
            return new Rectangle((int)x1, (int)y1, Math.Max(1, (int)(x3 - x1)), Math.Max(1, (int)(y3 - y1)));
        }

        /// <summary>
        /// This applies the same letters-and-digits lowercasing as NormalizeEvidenceText, so loose
        /// search and evidence comparison normalize text the same way.
        /// </summary>
        private static string NormalizeLooseMatch(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            StringBuilder sb = new StringBuilder(value.Length);
            foreach (char ch in value)
            {
                if (char.IsLetterOrDigit(ch))
                {
                    sb.Append(char.ToLowerInvariant(ch));
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Cells are resolved in the active workbook. In table or invoice mode the workbook and
        /// worksheet must be the frozen ones, and the address must be one cell inside the output
        /// block. Unfenced runs accept any address, including multi-cell ranges.
        /// </summary>
        private Excel.Range ResolveWorksheetCell(string worksheetName, string cellAddress)
        {
            Excel.Workbook workbook = _application.ActiveWorkbook;
            if (workbook == null)
            {
                throw new InvalidOperationException("No active workbook is open.");
            }

            if (_documentTableOutput || _invoiceExtraction)
            {
                if (!string.Equals(workbook.FullName, _documentTableWorkbookName, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(worksheetName, _frozenSelectedRange.WorksheetName, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("Document table proposals are limited to this task's new worksheet.");
                }
            }

            foreach (Excel.Worksheet candidate in workbook.Worksheets)
            {
                string name = candidate == null ? string.Empty : (candidate.Name ?? string.Empty);
                if (!string.Equals(name, worksheetName ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                Excel.Range cell = candidate.get_Range(cellAddress);
                // Example: a frozen range of B3:F8 with 5 data rows and document column B allows
                // C3:F8 in table mode. Invoice mode, where the header row is excluded and column B
                // stays writable, allows B4:F8.
                if ((_documentTableOutput || _invoiceExtraction) && (cell.Cells.Count != 1 || cell.Row < _outputStartRow || (_invoiceExtraction && cell.Row == _outputStartRow) || cell.Row > _outputStartRow + _frozenSelectedRange.Rows.Count || cell.Column < _outputStartColumn || (_documentTableOutput && cell.Column == _documentColumn) || cell.Column >= _outputStartColumn + _outputColumnCount))
                {
                    throw new InvalidOperationException("Autopilot writes must stay in the output cells of the frozen task range.");
                }
                return cell;
            }

            throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "Worksheet '{0}' was not found.", worksheetName));
        }

        /// <summary>
        /// Blank arguments, and JSON that is not an object, become an empty object. Invalid JSON
        /// throws, and ExecuteToolAsync reports that as an error envelope.
        /// </summary>
        private static JsonObject ParseArguments(string argumentsJson)
        {
            if (string.IsNullOrWhiteSpace(argumentsJson))
            {
                return new JsonObject();
            }

            JsonObject parsed = JsonNode.Parse(argumentsJson) as JsonObject;
            return parsed ?? new JsonObject();
        }

        /// <summary>
        /// The success shape is {"ok":true,"result":...}, with the payload's property names
        /// camelCased.
        /// </summary>
        private static string SerializeSuccess(object payload)
        {
            JsonObject envelope = new JsonObject
            {
                ["ok"] = true,
                ["result"] = JsonSerializer.SerializeToNode(payload, JsonOptions)
            };
            return envelope.ToJsonString(JsonOptions);
        }

        /// <summary>
        /// The error shape is {"ok":false,"error":...}, and a null message falls back to generic
        /// text.
        /// </summary>
        private static string SerializeError(string message)
        {
            JsonObject envelope = new JsonObject
            {
                ["ok"] = false,
                ["error"] = message ?? "Unknown tool error."
            };
            return envelope.ToJsonString(JsonOptions);
        }

        /// <summary>
        /// One counter serves every prefix. For example, a write followed by a snip gives "write-1"
        /// and then "snip-2".
        /// </summary>
        private string NextProposalId(string prefix)
        {
            _proposalSequence++;
            return string.Format(CultureInfo.InvariantCulture, "{0}-{1}", prefix ?? "proposal", _proposalSequence);
        }

        /// <summary>
        /// Only the edges are trimmed, so "Sheet1 " and " A1" give "Sheet1|A1". "$A$1" and "A1"
        /// remain different keys.
        /// </summary>
        private static string MakeCellKey(string worksheetName, string cellAddress)
        {
            return (worksheetName ?? string.Empty).Trim() + "|" + (cellAddress ?? string.Empty).Trim();
        }

        /// <summary>
        /// The formatted Text that Excel shows is preferred and trimmed, so a number appears as it
        /// is formatted, such as "1,250.00". When Text is blank or fails, the raw Value2 is
        /// converted without trimming.
        /// </summary>
        private static string GetCellDisplayText(Excel.Range cell)
        {
            if (cell == null)
            {
                return string.Empty;
            }

            try
            {
                string text = Convert.ToString(cell.Text, CultureInfo.CurrentCulture);
                if (!string.IsNullOrWhiteSpace(text))
                {
                    return text.Trim();
                }
            }
            catch
            {
            }

            try
            {
                object value = cell.Value2;
                return value == null ? string.Empty : (Convert.ToString(value, CultureInfo.CurrentCulture) ?? string.Empty);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// A null result or any exception gives an empty string, so COM failures while reading
        /// addresses or names never escape.
        /// </summary>
        private static string SafeString(Func<string> getter)
        {
            try
            {
                return getter() ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Any exception from the getter returns the fallback, which callers pick to suit the count
        /// they are reading.
        /// </summary>
        private static int SafeInt(Func<int> getter, int fallback)
        {
            try
            {
                return getter();
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// A missing key, a JSON null, a value that is not a string or a blank string all produce
        /// "&lt;name&gt; is required.".
        /// </summary>
        private static string ReadRequiredString(JsonObject arguments, string propertyName)
        {
            string value = ReadOptionalString(arguments, propertyName);
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new InvalidOperationException(propertyName + " is required.");
            }

            return value;
        }

        /// <summary>
        /// GetValue&lt;string&gt; throws for numbers and booleans, so a number sent where a string
        /// is expected counts as absent. Strings are returned trimmed.
        /// </summary>
        private static string ReadOptionalString(JsonObject arguments, string propertyName)
        {
            if (arguments == null || propertyName == null)
            {
                return null;
            }

            try
            {
                JsonNode node = arguments[propertyName];
                if (node == null)
                {
                    return null;
                }

                return node.GetValue<string>()?.Trim();
            }
            catch
            {
                return null;
            }
        }

        private static int ReadRequiredInt(JsonObject arguments, string propertyName)
        {
            int? value = ReadOptionalInt(arguments, propertyName);
            if (!value.HasValue)
            {
                throw new InvalidOperationException(propertyName + " is required.");
            }

            return value.Value;
        }

        /// <summary>
        /// A value that cannot be read as an int, such as a fraction or a quoted number, counts as
        /// absent. For a required field that becomes a "required" error.
        /// </summary>
        private static int? ReadOptionalInt(JsonObject arguments, string propertyName)
        {
            if (arguments == null || propertyName == null)
            {
                return null;
            }

            try
            {
                JsonNode node = arguments[propertyName];
                return node == null ? (int?)null : node.GetValue<int>();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// This treats missing, null or non-numeric values as absent in the same way as
        /// ReadOptionalInt.
        /// </summary>
        private static double? ReadOptionalDouble(JsonObject arguments, string propertyName)
        {
            if (arguments == null || propertyName == null)
            {
                return null;
            }

            try
            {
                JsonNode node = arguments[propertyName];
                return node == null ? (double?)null : node.GetValue<double>();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// This accepts JSON true or false, or a string that bool.TryParse reads, such as "True".
        /// Anything else counts as absent, so the caller's default applies.
        /// </summary>
        private static bool? ReadOptionalBool(JsonObject arguments, string propertyName)
        {
            if (arguments == null || propertyName == null)
            {
                return null;
            }

            try
            {
                JsonNode node = arguments[propertyName];
                if (node == null)
                {
                    return null;
                }

                JsonValue value = node as JsonValue;
                if (value != null)
                {
                    if (value.TryGetValue<bool>(out bool typedValue))
                    {
                        return typedValue;
                    }

                    if (value.TryGetValue<string>(out string textValue) && bool.TryParse(textValue, out bool parsedValue))
                    {
                        return parsedValue;
                    }
                }

                return node.GetValue<bool>();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A missing key or a value that is not an array gives an empty list. Null entries,
        /// non-string entries and blank entries are skipped, and the rest are trimmed.
        /// </summary>
        private static List<string> ReadStringArray(JsonObject arguments, string propertyName)
        {
            List<string> values = new List<string>();
            if (arguments == null || propertyName == null)
            {
                return values;
            }

            try
            {
                JsonArray array = arguments[propertyName] as JsonArray;
                if (array == null)
                {
                    return values;
                }

                foreach (JsonNode node in array)
                {
                    if (node == null)
                    {
                        continue;
                    }

                    try
                    {
                        string text = node.GetValue<string>();
                        if (!string.IsNullOrWhiteSpace(text))
                        {
                            values.Add(text.Trim());
                        }
                    }
                    catch
                    {
                        // ignore bad entries
                    }
                }
            }
            catch
            {
                // ignore parse errors
            }

            return values;
        }

        /// <summary>
        /// Null or non-string nodes become an empty string, which FindCandidateMatchesCoreAsync
        /// then drops as a blank query.
        /// </summary>
        private static string GetJsonNodeString(JsonNode node)
        {
            if (node == null)
            {
                return string.Empty;
            }

            try
            {
                return node.GetValue<string>() ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// This holds the hits for one document page. Matches keeps at most the 8 most specific
        /// hits, while Score adds up every hit in the group, including those that were cut.
        /// </summary>
        private sealed class CandidateEvidenceGroup
        {
            public string DocumentPath { get; set; }

            public int Page { get; set; }

            public List<ExcelAgentCandidateMatch> Matches { get; set; }

            public double Score { get; set; }
        }
    }
}
