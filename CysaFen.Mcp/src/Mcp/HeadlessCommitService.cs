/*
 * Applies an agent run's stored proposals to an Excel package through
 * HeadlessWorkbookStore.MutatePackage, whose callback receives both the OpenXML document and the
 * workbook-state XML. Commit finds the run, reads each task's proposals, sends cell writes to
 * WriteCell and snips to AddSnip, and then marks the run as committed. WriteCell edits worksheet
 * XML directly, keeping rows and cells in order, and refuses to overwrite formulas or existing
 * values unless the task's flags allow it. AddSnip records a highlight in the state XML and ties
 * it to its target cell with a hidden defined name in the workbook.
 */
using System.Globalization;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using CysaFen.Core;

namespace CysaFen.Mcp;

/// <summary>Applies the proposals of an agent run to a workbook without a user interface.</summary>
public sealed class HeadlessCommitService
{
    /// <summary>
    /// Namespace of the workbook-state elements. ParseProposals writes the same URI into its
    /// wrapper, and the two must stay equal or no proposal is found.
    /// </summary>
    private static readonly XNamespace Ns = "urn:cysafen:workbook-state:v2";
    private readonly HeadlessWorkbookStore _store;

    public HeadlessCommitService(HeadlessWorkbookStore? store = null)
    {
        // With no store given, a default HeadlessWorkbookStore is built.
        _store = store ?? new HeadlessWorkbookStore();
    }

    /// <summary>
    /// Throws InvalidOperationException when no run matches runId, ignoring case. A write proposal
    /// rejected with InvalidOperationException adds to SkippedTargets and does not stop the commit.
    /// Other errors, such as a missing required argument, propagate out of the callback.
    /// </summary>
    public HeadlessCommitResult Commit(string workbookPath, string runId, string? summary = null)
    {
        var result = new HeadlessCommitResult();
        var mutation = _store.MutatePackage(workbookPath, (document, state) =>
        {
            var run = state.Document.Root?.Element(Ns + "agentRuns")?.Elements(Ns + "agentRun")
                .FirstOrDefault(item => string.Equals((string?)item.Attribute("runId"), runId, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException($"Agent run '{runId}' does not exist.");
            foreach (var task in run.Elements(Ns + "agentTask"))
            {
            foreach (var proposal in ParseProposals(task.Element(Ns + "proposalJson")?.Value))
            {
                if (string.Equals(proposal.Tool, "propose_excel_write", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        // Each task carries its own permission flags. Only the text "true", in any
                        // case, enables a flag, so a missing attribute means not permitted.
                        WriteCell(document, proposal.Arguments, string.Equals((string?)task.Attribute("allowFormulaCorrection"), "true", StringComparison.OrdinalIgnoreCase), string.Equals((string?)task.Attribute("allowHumanAuthoredChanges"), "true", StringComparison.OrdinalIgnoreCase));
                        result.CellsWritten++;
                    }
                    catch (InvalidOperationException)
                    {
                        // Only InvalidOperationException is absorbed here: a missing worksheet or
                        // a failed permission guard in WriteCell.
                        result.SkippedTargets++;
                    }
                }
                else if (string.Equals(proposal.Tool, "propose_snip", StringComparison.OrdinalIgnoreCase))
                {
                    AddSnip(state, document, proposal.Arguments);
                    result.SnipsCreated++;
                }
            }
            // Any earlier commitJson is replaced, leaving one per task. The counts are running
            // totals for the whole run: if one task writes 3 cells and the next writes 2, the
            // second task records 5.
            task.Element(Ns + "commitJson")?.Remove();
            task.Add(new XElement(Ns + "commitJson", $"{{\"cellsWritten\":{result.CellsWritten},\"snipsCreated\":{result.SnipsCreated}}}"));
            }
            // Status fields are set once, after every task has been processed. lastActivityUtc is
            // written in UTC round-trip "O" format.
            run.SetAttributeValue("status", "Committed");
            run.SetAttributeValue("statusMessage", summary ?? "Committed headlessly; workbook saved.");
            run.SetAttributeValue("lastActivityUtc", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        });
        // Saved and RecoveryCopyPath come from the store's mutation result.
        result.Saved = mutation.Saved;
        result.RecoveryCopyPath = mutation.RecoveryCopyPath;
        return result;
    }

    /// <summary>
    /// The stored text is an XML fragment of unprefixed proposal elements. Wrapping it in a root
    /// that declares the default namespace puts those elements in Ns. Malformed text yields no
    /// proposals instead of failing the commit. A proposal without argumentsJson gets an empty JSON
    /// object, which Required then rejects.
    /// </summary>
    private static IReadOnlyList<Proposal> ParseProposals(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return Array.Empty<Proposal>();
        try
        {
            var element = XElement.Parse("<root xmlns=\"urn:cysafen:workbook-state:v2\">" + raw + "</root>");
            return element.Elements(Ns + "proposal")
                .Select(item => new Proposal((string?)item.Attribute("tool") ?? string.Empty, (string?)item.Element(Ns + "argumentsJson") ?? "{}"))
                .ToArray();
        }
        catch (Exception ex) when (ex is XmlException or FormatException)
        {
            return Array.Empty<Proposal>();
        }
    }

    private static void WriteCell(SpreadsheetDocument document, string json, bool allowFormulaCorrection, bool allowHumanAuthoredChanges)
    {
        using var arguments = JsonDocument.Parse(json);
        var root = arguments.RootElement;
        var sheetName = Required(root, "worksheet_name");
        var address = Required(root, "cell_address");
        var rawValue = root.TryGetProperty("value", out var value) ? value.ToString() : string.Empty;
        var workbookPart = document.WorkbookPart ?? throw new InvalidDataException("Workbook has no workbook part.");
        var sheet = workbookPart.Workbook.Sheets!.Elements<Sheet>().FirstOrDefault(item => string.Equals(item.Name?.Value, sheetName, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException($"Worksheet '{sheetName}' does not exist.");
        var part = (WorksheetPart)workbookPart.GetPartById(sheet.Id!);
        // Only the row number is used here; the full address drives the cell match and the column
        // ordering below.
        var (_, rowNumber) = ParseCell(address);
        var sheetData = part.Worksheet.GetFirstChild<SheetData>() ?? part.Worksheet.AppendChild(new SheetData());
        // A row is matched by its index. Failing that, it is matched by containing a cell with the
        // same reference, which covers rows that carry no RowIndex.
        var row = sheetData.Elements<Row>().FirstOrDefault(item => item.RowIndex is not null && (int)item.RowIndex.Value == rowNumber)
            ?? sheetData.Elements<Row>().FirstOrDefault(item => item.Elements<Cell>().Any(cell => string.Equals(cell.CellReference?.Value, address, StringComparison.OrdinalIgnoreCase)));
        if (row is null)
        {
            row = new Row { RowIndex = (uint)rowNumber };
            // Rows stay in row order, as the file format requires.
            var nextRow = sheetData.Elements<Row>().FirstOrDefault(item => item.RowIndex is not null && item.RowIndex.Value > rowNumber);
            if (nextRow is null) sheetData.Append(row); else sheetData.InsertBefore(row, nextRow);
        }
        // The cell is matched by reference ignoring case, so "b7" finds "B7". A new cell keeps the
        // address exactly as it was passed in.
        var cell = row.Elements<Cell>().FirstOrDefault(item => string.Equals(item.CellReference?.Value, address, StringComparison.OrdinalIgnoreCase));
        if (cell is null)
        {
            cell = new Cell { CellReference = address };
            // Cells stay in column order within the row, as the file format requires.
            var nextCell = row.Elements<Cell>().FirstOrDefault(item => item.CellReference?.Value is { } reference && CompareColumns(reference, address) > 0);
            if (nextCell is null) row.Append(cell); else row.InsertBefore(cell, nextCell);
        }
        // The guards run before anything is cleared. A formula cell needs allowFormulaCorrection
        // even if it also holds a cached value. A plain value or inline string needs
        // allowHumanAuthoredChanges. A cell just created above has neither, so a write to an empty
        // cell always passes.
        var isFormula = cell.CellFormula is not null;
        var hasHumanValue = cell.CellValue is not null || cell.InlineString is not null;
        if (isFormula && !allowFormulaCorrection) throw new InvalidOperationException($"Formula correction is not permitted for {sheetName}!{address}.");
        if (hasHumanValue && !isFormula && !allowHumanAuthoredChanges) throw new InvalidOperationException($"Human-authored change is not permitted for {sheetName}!{address}.");
        // Every content form and the data type are cleared, so the new content cannot be left
        // beside an old one, such as a stale DataType.
        cell.CellFormula = null;
        cell.CellValue = null;
        cell.InlineString = null;
        cell.DataType = null;
        // A leading "=" produces a formula stored without the sign. NumberStyles.Number does not
        // allow exponents, so "1e3" falls through and is stored as text. An empty or missing value
        // is also stored as text.
        if (rawValue.StartsWith("=", StringComparison.Ordinal)) cell.CellFormula = new CellFormula(rawValue[1..]);
        // A number is stored in invariant form, so "1,234.50" becomes 1234.50.
        else if (decimal.TryParse(rawValue, NumberStyles.Number, CultureInfo.InvariantCulture, out var number)) cell.CellValue = new CellValue(number.ToString(CultureInfo.InvariantCulture));
        else { cell.DataType = CellValues.InlineString; cell.InlineString = new InlineString(new Text(rawValue)); }
        // The worksheet is saved after every single write.
        part.Worksheet.Save();
    }

    private static void AddSnip(CysaFenWorkbookState state, SpreadsheetDocument document, string json)
    {
        using var arguments = JsonDocument.Parse(json);
        var root = arguments.RootElement;
        var documentPath = Required(root, "document_path");
        var sheetName = Required(root, "worksheet_name");
        var address = Required(root, "cell_address");
        // bbox and page are required as well. GetProperty throws if either is absent, and GetInt32
        // throws if a value is not an integer.
        var bbox = root.GetProperty("bbox");
        // The snip id is a 32-digit hex GUID that links the highlight to its defined name.
        var id = Guid.NewGuid().ToString("N");
        // The documents container is created on demand and placed first under the root.
        var documents = state.Document.Root!.Element(Ns + "documents") ?? new XElement(Ns + "documents");
        if (documents.Parent is null) state.Document.Root!.AddFirst(documents);
        // Documents are matched by originalPath, ignoring case. A new document uses the path for
        // both originalPath and workingPath and starts with pageCount 0.
        var doc = documents.Elements(Ns + "document").FirstOrDefault(item => string.Equals((string?)item.Attribute("originalPath"), documentPath, StringComparison.OrdinalIgnoreCase));
        if (doc is null)
        {
            doc = new XElement(Ns + "document", new XAttribute("documentId", Guid.NewGuid().ToString("N")), new XAttribute("originalPath", documentPath), new XAttribute("workingPath", documentPath), new XAttribute("pageCount", 0));
            documents.Add(doc);
        }
        var highlights = doc.Element(Ns + "highlights") ?? new XElement(Ns + "highlights");
        if (highlights.Parent is null) doc.Add(highlights);
        // snipEndpoint defaults to "text" when snip_type is absent.
        highlights.Add(new XElement(Ns + "highlight", new XAttribute("snipId", id), new XAttribute("page", root.GetProperty("page").GetInt32()), new XAttribute("x", bbox.GetProperty("x").GetInt32()), new XAttribute("y", bbox.GetProperty("y").GetInt32()), new XAttribute("width", bbox.GetProperty("width").GetInt32()), new XAttribute("height", bbox.GetProperty("height").GetInt32()), new XAttribute("worksheetName", sheetName), new XAttribute("cellAddress", address), new XAttribute("snipEndpoint", root.TryGetProperty("snip_type", out var snipType) ? snipType.ToString() : "text")));
        AddDefinedName(document.WorkbookPart!, id, sheetName, address);
    }

    private static void AddDefinedName(WorkbookPart workbookPart, string snipId, string sheetName, string address)
    {
        var workbook = workbookPart.Workbook;
        var defined = workbook.DefinedNames;
        if (defined is null) workbook.AddChild(defined = new DefinedNames(), throwOnError: true);
        var name = "_CysaFen_" + snipId;
        // Existing names equal to this one, ignoring case, are removed first, so this call leaves
        // exactly one.
        defined.Elements<DefinedName>().Where(item => string.Equals(item.Name?.Value, name, StringComparison.OrdinalIgnoreCase)).ToList().ForEach(item => item.Remove());
        // The reference is absolute, and the sheet name is quoted with its apostrophes doubled:
        // sheet Q1's data with address b7 gives 'Q1''s data'!$B$7. Hidden keeps the name out of
        // Excel's name list.
        defined.AppendChild(new DefinedName($"'{sheetName.Replace("'", "''", StringComparison.Ordinal)}'!${ParseCell(address).ColumnLetters}${ParseCell(address).RowNumber}") { Name = name, Hidden = true });
        workbookPart.Workbook.Save();
    }

    private static string Required(JsonElement root, string name)
    {
        // A property that is absent, or whose text is empty or whitespace, raises
        // ArgumentException, which Commit does not catch.
        if (!root.TryGetProperty(name, out var value) || string.IsNullOrWhiteSpace(value.ToString())) throw new ArgumentException($"{name} is required.");
        return value.ToString();
    }

    /// <summary>
    /// Letters are read as bijective base 26 (A=1, Z=26, AA=27) and then rebuilt as upper-case
    /// letters, so "ab12" gives column 28, letters "AB" and row 12. An address without leading
    /// letters, such as "$A$1", throws ArgumentException. So does one without a positive row after
    /// the letters.
    /// </summary>
    private static CellAddress ParseCell(string address)
    {
        int index = 0, column = 0;
        while (index < address.Length && char.IsLetter(address[index])) { column = column * 26 + char.ToUpperInvariant(address[index]) - 'A' + 1; index++; }
        if (column == 0 || !int.TryParse(address[index..], out var row) || row < 1) throw new ArgumentException("Invalid A1 cell address.", nameof(address));
        var letters = string.Empty;
        for (var value = column; value > 0; value /= 26) { value--; letters = (char)('A' + value % 26) + letters; }
        return new CellAddress(letters, row);
    }

    private static int CompareColumns(string left, string right)
    {
        // Shorter letters come first ("Z" before "AA"), then the letters in order.
        string a = ParseCell(left).ColumnLetters, b = ParseCell(right).ColumnLetters;
        return a.Length != b.Length ? a.Length.CompareTo(b.Length) : string.CompareOrdinal(a, b);
    }

    /// <summary>
    /// Tool name and raw JSON arguments of one proposal.
    /// </summary>
    private sealed record Proposal(string Tool, string Arguments);
    private sealed record CellAddress(string ColumnLetters, int RowNumber);
}

/// <summary>
/// Totals reported by one Commit call.
/// </summary>
public sealed class HeadlessCommitResult
{
    public int CellsWritten { get; set; }
    public int SnipsCreated { get; set; }
    public bool Saved { get; set; }
    public string? RecoveryCopyPath { get; set; }
    /// <summary>
    /// Write proposals rejected for a missing worksheet or a failed permission guard.
    /// </summary>
    public int SkippedTargets { get; set; }
}
