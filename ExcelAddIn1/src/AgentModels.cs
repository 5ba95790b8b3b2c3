/*
 * Defines the data passed between the add-in and the agent: JSON-mapped records for proposed cell
 * writes, proposed document snips, per-row outcomes, document summaries, page text, candidate
 * matches and snapshots of the user's selected range. A run result gathers the write, snip and
 * row-outcome lists, and a commit result counts what was applied from them. Constructors create
 * every list up front, so a new instance starts with empty lists instead of nulls. AgentSnipTypes
 * maps any free-text snip type onto one of four kinds. From that kind it picks a colour, an
 * endpoint name and the winning kind when several proposals target one cell. Bounding boxes
 * convert to and from System.Drawing rectangles.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text.Json.Serialization;

namespace ExcelAddIn1
{
    /// <summary>
    /// The agent's verdict for one worksheet row, keyed by the sheet's own row number rather than a
    /// position inside the selection.
    /// </summary>
    public sealed class ExcelAgentRowOutcome
    {
        [JsonPropertyName("sheet_row_number")]
        public int SheetRowNumber { get; set; }

        [JsonPropertyName("outcome")]
        public string Outcome { get; set; }

        [JsonPropertyName("message")]
        public string Message { get; set; }

        [JsonPropertyName("candidate_document")]
        public string CandidateDocument { get; set; }

        /// <summary>
        /// Nullable, so a row with no computed difference stays distinct from a difference of
        /// exactly zero.
        /// </summary>
        [JsonPropertyName("difference")]
        public double? Difference { get; set; }

        [JsonPropertyName("confidence")]
        public double Confidence { get; set; }
    }

    /// <summary>
    /// Everything one agent run produced, with start and completion times in UTC; the proposals it
    /// holds are only proposals until a commit applies them.
    /// </summary>
    public sealed class ExcelAgentRunResult
    {
        public ExcelAgentRunResult()
        {
            WriteProposals = new List<ExcelAgentWriteProposal>();
            SnipProposals = new List<ExcelAgentSnipProposal>();
            RowOutcomes = new List<ExcelAgentRowOutcome>();
        }

        public DateTime StartedUtc { get; set; }
        public DateTime CompletedUtc { get; set; }
        public string Prompt { get; set; }
        public string Summary { get; set; }
        public string TaskId { get; set; }
        /// <summary>
        /// Defaults to "general" so a result whose key was never set still resolves through the
        /// registry instead of passing null to it.
        /// </summary>
        public string TaskTypeKey { get; set; } = "general";
        /// <summary>
        /// JsonInclude lets System.Text.Json fill these lists even though their setters are
        /// private.
        /// </summary>
        [JsonInclude]
        public List<ExcelAgentWriteProposal> WriteProposals { get; private set; }
        [JsonInclude]
        public List<ExcelAgentSnipProposal> SnipProposals { get; private set; }
        [JsonInclude]
        public List<ExcelAgentRowOutcome> RowOutcomes { get; private set; }

        /// <summary>
        /// Resolved from TaskTypeKey on every read rather than stored, and kept out of JSON, so the
        /// key string is the only form that is persisted.
        /// </summary>
        [JsonIgnore]
        public AuditTaskTypeDefinition TaskType => AuditTaskTypeRegistry.Resolve(TaskTypeKey);

        [JsonIgnore]
        public bool IsEvidenceOnlyTask => TaskType.IsEvidenceOnly;
    }

    /// <summary>
    /// Tally of one commit: cells written, snips created, targets skipped, and the cells left for a
    /// person to finish, plus free-text messages.
    /// </summary>
    public sealed class ExcelAgentCommitResult
    {
        public ExcelAgentCommitResult()
        {
            Messages = new List<string>();
            NeedsHumanCells = new List<string>();
        }

        public int CellsWritten { get; set; }
        public int SnipsCreated { get; set; }
        public int SkippedTargets { get; set; }
        public List<string> NeedsHumanCells { get; private set; }

        /// <summary>
        /// Derived from the list rather than counted separately; a null list reads as 0.
        /// </summary>
        public int NeedsHumanCount
        {
            get { return NeedsHumanCells == null ? 0 : NeedsHumanCells.Count; }
        }

        public List<string> Messages { get; private set; }
    }

    public sealed class ExcelAgentBoundingBox
    {
        [JsonPropertyName("x")]
        public int X { get; set; }

        [JsonPropertyName("y")]
        public int Y { get; set; }

        [JsonPropertyName("width")]
        public int Width { get; set; }

        [JsonPropertyName("height")]
        public int Height { get; set; }

        /// <summary>
        /// Negative sizes are clamped to zero while the origin is kept, e.g. (10, 20, -5, 8)
        /// becomes a 0 by 8 rectangle at (10, 20).
        /// </summary>
        public Rectangle ToRectangle()
        {
            return new Rectangle(X, Y, Math.Max(0, Width), Math.Max(0, Height));
        }

        /// <summary>
        /// Copies all four values unchanged; clamping happens only on the way back out through
        /// ToRectangle.
        /// </summary>
        public static ExcelAgentBoundingBox FromRectangle(Rectangle rectangle)
        {
            return new ExcelAgentBoundingBox
            {
                X = rectangle.X,
                Y = rectangle.Y,
                Width = rectangle.Width,
                Height = rectangle.Height
            };
        }
    }

    /// <summary>
    /// One proposed cell write; the previous value and formula hold what the cell contained before
    /// the write.
    /// </summary>
    public sealed class ExcelAgentWriteProposal
    {
        [JsonPropertyName("proposal_id")]
        public string ProposalId { get; set; }

        [JsonPropertyName("worksheet_name")]
        public string WorksheetName { get; set; }

        [JsonPropertyName("cell_address")]
        public string CellAddress { get; set; }

        [JsonPropertyName("value")]
        public string Value { get; set; }

        [JsonPropertyName("reason")]
        public string Reason { get; set; }

        [JsonPropertyName("source_document_path")]
        public string SourceDocumentPath { get; set; }

        /// <summary>
        /// Nullable because a proposed value need not come from a particular page.
        /// </summary>
        [JsonPropertyName("source_page")]
        public int? SourcePage { get; set; }

        [JsonPropertyName("confidence")]
        public double Confidence { get; set; }

        [JsonPropertyName("disposition")]
        public string Disposition { get; set; }

        [JsonPropertyName("evidence_coverage")]
        public string EvidenceCoverage { get; set; }

        [JsonPropertyName("previous_value")]
        public string PreviousValue { get; set; }

        [JsonPropertyName("previous_formula")]
        public string PreviousFormula { get; set; }

        [JsonPropertyName("contextual_explanation")]
        public string ContextualExplanation { get; set; }

        [JsonPropertyName("contextual_support_validated")]
        public bool ContextualSupportValidated { get; set; }
    }

    /// <summary>
    /// One proposed crop of a document page at a bounding box, tied to the worksheet cell it
    /// supports.
    /// </summary>
    public sealed class ExcelAgentSnipProposal
    {
        [JsonPropertyName("proposal_id")]
        public string ProposalId { get; set; }

        [JsonPropertyName("document_path")]
        public string DocumentPath { get; set; }

        [JsonPropertyName("page")]
        public int Page { get; set; }

        [JsonPropertyName("bbox")]
        public ExcelAgentBoundingBox BoundingBox { get; set; }

        [JsonPropertyName("worksheet_name")]
        public string WorksheetName { get; set; }

        [JsonPropertyName("cell_address")]
        public string CellAddress { get; set; }

        [JsonPropertyName("reason")]
        public string Reason { get; set; }

        [JsonPropertyName("matched_text")]
        public string MatchedText { get; set; }

        /// <summary>
        /// Free text from the agent; the members of AgentSnipTypes read it through Normalize, so
        /// unknown values behave as plain text.
        /// </summary>
        [JsonPropertyName("snip_type")]
        public string SnipType { get; set; }

        [JsonPropertyName("confidence")]
        public double Confidence { get; set; }
    }

    /// <summary>
    /// Maps a snip type onto one of four kinds, and from that kind derives precedence, colour,
    /// endpoint and whether it is a marker.
    /// </summary>
    public static class AgentSnipTypes
    {
        public const string Text = "text";
        public const string Error = "error";
        public const string Tick = "tick";
        public const string Sum = "sum";

        /// <summary>
        /// Only error and tick have their own endpoint names; sum and text use the endpoint the
        /// caller supplies.
        /// </summary>
        private const string ErrorEndpoint = "snip_error";
        private const string TickEndpoint = "snip_tick";

        /// <summary>
        /// Blank input gives text; otherwise the value is trimmed and lower-cased before matching,
        /// so " Tick " gives tick and "box" gives text.
        /// </summary>
        public static string Normalize(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return Text;
            }

            switch (value.Trim().ToLowerInvariant())
            {
                case Error: return Error;
                case Tick: return Tick;
                case Sum: return Sum;
                default: return Text;
            }
        }

        /// <summary>Error wins over tick, and tick over sum, when proposals for the same target disagree.</summary>
        public static string ResolveDominant(IEnumerable<ExcelAgentSnipProposal> proposals)
        {
            // A null sequence gives text, the same as an empty one.
            if (proposals == null)
            {
                return Text;
            }

            bool hasTick = false;
            bool hasSum = false;
            // Error returns at once, so later items are not read; e.g. [sum, tick] gives tick and
            // [tick, null, error] gives error. Null proposals and unknown types count as text,
            // which never outranks the other kinds.
            foreach (ExcelAgentSnipProposal proposal in proposals)
            {
                switch (Normalize(proposal != null ? proposal.SnipType : null))
                {
                    case Error:
                        return Error;
                    case Tick:
                        hasTick = true;
                        break;
                    case Sum:
                        hasSum = true;
                        break;
                }
            }

            if (hasTick)
            {
                return Tick;
            }

            if (hasSum)
            {
                return Sum;
            }

            return Text;
        }

        /// <summary>
        /// Unrecognised or blank types get the text colour.
        /// </summary>
        public static Color ResolveColor(string snipType)
        {
            switch (Normalize(snipType))
            {
                case Error: return SnipColors.Error;
                case Tick: return SnipColors.Tick;
                case Sum: return SnipColors.Sum;
                default: return SnipColors.Text;
            }
        }

        /// <summary>
        /// E.g. "SUM" with a default of X gives X, while "error" gives the error endpoint whatever
        /// the default is.
        /// </summary>
        public static string ResolveEndpoint(string snipType, string defaultEndpoint)
        {
            switch (Normalize(snipType))
            {
                case Error: return ErrorEndpoint;
                case Tick: return TickEndpoint;
                default: return defaultEndpoint;
            }
        }

        /// <summary>
        /// True only for error and tick; sum and text are not markers.
        /// </summary>
        public static bool IsMarker(string snipType)
        {
            string normalized = Normalize(snipType);
            return normalized == Error || normalized == Tick;
        }
    }

    /// <summary>
    /// One document known to the agent, with its page count, whether it has embedded text, and how
    /// many pages have had OCR loaded.
    /// </summary>
    public sealed class ExcelAgentDocumentSummary
    {
        [JsonPropertyName("display_name")]
        public string DisplayName { get; set; }

        [JsonPropertyName("document_path")]
        public string DocumentPath { get; set; }

        [JsonPropertyName("document_type")]
        public string DocumentType { get; set; }

        [JsonPropertyName("page_count")]
        public int PageCount { get; set; }

        [JsonPropertyName("has_embedded_text")]
        public bool HasEmbeddedText { get; set; }

        [JsonPropertyName("ocr_pages_loaded")]
        public int OcrPagesLoaded { get; set; }

        [JsonPropertyName("is_current_document")]
        public bool IsCurrentDocument { get; set; }
    }

    /// <summary>
    /// The user's selected range as sent to the agent: headers, rows of cells and suggested output
    /// slots, with notes on how the selection was read.
    /// </summary>
    public sealed class ExcelAgentSelectedRangeSnapshot
    {
        public ExcelAgentSelectedRangeSnapshot()
        {
            Headers = new List<string>();
            Rows = new List<ExcelAgentSelectedRow>();
            SuggestedOutputSlots = new List<ExcelAgentOutputSlot>();
        }

        [JsonPropertyName("worksheet_name")]
        public string WorksheetName { get; set; }

        [JsonPropertyName("range_address")]
        public string RangeAddress { get; set; }

        [JsonPropertyName("selection_note")]
        public string SelectionNote { get; set; }

        [JsonPropertyName("assumption")]
        public string Assumption { get; set; }

        [JsonPropertyName("output_mode")]
        public string OutputMode { get; set; }

        [JsonPropertyName("output_note")]
        public string OutputNote { get; set; }

        [JsonPropertyName("anchor_cell_address")]
        public string AnchorCellAddress { get; set; }

        [JsonPropertyName("headers")]
        public List<string> Headers { get; private set; }

        [JsonPropertyName("rows")]
        public List<ExcelAgentSelectedRow> Rows { get; private set; }

        [JsonPropertyName("suggested_output_slots")]
        public List<ExcelAgentOutputSlot> SuggestedOutputSlots { get; private set; }
    }

    /// <summary>
    /// One selected row; SheetRowNumber is the worksheet row, which ExcelAgentRowOutcome also uses.
    /// </summary>
    public sealed class ExcelAgentSelectedRow
    {
        public ExcelAgentSelectedRow()
        {
            Cells = new List<ExcelAgentSelectedCell>();
        }

        [JsonPropertyName("sheet_row_number")]
        public int SheetRowNumber { get; set; }

        [JsonPropertyName("cells")]
        public List<ExcelAgentSelectedCell> Cells { get; private set; }
    }

    public sealed class ExcelAgentSelectedCell
    {
        [JsonPropertyName("column_index")]
        public int ColumnIndex { get; set; }

        [JsonPropertyName("header")]
        public string Header { get; set; }

        [JsonPropertyName("address")]
        public string Address { get; set; }

        [JsonPropertyName("value")]
        public string Value { get; set; }
    }

    /// <summary>
    /// A place where output can go: a header cell and a value cell, with whatever each currently
    /// holds.
    /// </summary>
    public sealed class ExcelAgentOutputSlot
    {
        [JsonPropertyName("slot_index")]
        public int SlotIndex { get; set; }

        [JsonPropertyName("header_cell_address")]
        public string HeaderCellAddress { get; set; }

        [JsonPropertyName("value_cell_address")]
        public string ValueCellAddress { get; set; }

        [JsonPropertyName("existing_header")]
        public string ExistingHeader { get; set; }

        [JsonPropertyName("current_value")]
        public string CurrentValue { get; set; }
    }

    /// <summary>
    /// Page text of one document; Truncated is set when not all of the text is included.
    /// </summary>
    public sealed class ExcelAgentDocumentTextResult
    {
        public ExcelAgentDocumentTextResult()
        {
            Pages = new List<ExcelAgentPageText>();
        }

        [JsonPropertyName("document_path")]
        public string DocumentPath { get; set; }

        [JsonPropertyName("display_name")]
        public string DisplayName { get; set; }

        [JsonPropertyName("truncated")]
        public bool Truncated { get; set; }

        [JsonPropertyName("pages")]
        public List<ExcelAgentPageText> Pages { get; private set; }
    }

    /// <summary>
    /// Text of a single page; Source records where the text came from.
    /// </summary>
    public sealed class ExcelAgentPageText
    {
        [JsonPropertyName("page")]
        public int Page { get; set; }

        [JsonPropertyName("source")]
        public string Source { get; set; }

        [JsonPropertyName("text")]
        public string Text { get; set; }

        [JsonPropertyName("character_count")]
        public int CharacterCount { get; set; }
    }

    /// <summary>
    /// A search hit for a query in a document: the page, the matched and surrounding text, its box
    /// and a score.
    /// </summary>
    public sealed class ExcelAgentCandidateMatch
    {
        [JsonPropertyName("query")]
        public string Query { get; set; }

        [JsonPropertyName("document_path")]
        public string DocumentPath { get; set; }

        [JsonPropertyName("display_name")]
        public string DisplayName { get; set; }

        [JsonPropertyName("page")]
        public int Page { get; set; }

        [JsonPropertyName("matched_text")]
        public string MatchedText { get; set; }

        [JsonPropertyName("element_text")]
        public string ElementText { get; set; }

        [JsonPropertyName("bbox")]
        public ExcelAgentBoundingBox BoundingBox { get; set; }

        [JsonPropertyName("score")]
        public double Score { get; set; }

        [JsonPropertyName("match_type")]
        public string MatchType { get; set; }
    }

    /// <summary>
    /// A flat row without JSON names, holding one proposal's action, target cell, value, document,
    /// page and reason.
    /// </summary>
    public sealed class ExcelAgentProposalRow
    {
        public string ActionType { get; set; }
        public string WorksheetName { get; set; }
        public string CellAddress { get; set; }
        public string Value { get; set; }
        public string DocumentName { get; set; }
        public string PageText { get; set; }
        public string Reason { get; set; }
    }
}
