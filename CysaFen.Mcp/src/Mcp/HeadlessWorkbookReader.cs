/*
 * Opens a workbook read-only with the Open XML SDK, finds the requested sheet, and loads each of
 * its cells that has a reference into a dictionary keyed by one-based column and row, with the
 * text resolved by CellText. ReadRange then fixes the bounds, either from the given A1 range or
 * from the extremes of the loaded cells. It caps them from the top-left corner, takes headers from
 * the first row, and returns an anonymous object of rows and cells. ParseCell and Letters convert
 * between A1 column letters and column numbers in both directions.
 */
using System.Globalization;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace CysaFen.Mcp;

/// <summary>
/// Reads a bounded range of a closed workbook in the shape of the add-in's read_range snapshot:
/// at most 200 rows and 20 columns, the first row as headers when more than one cell is read, and
/// each cell's stored text. A blank range reads the sheet's used cells.
/// </summary>
public sealed class HeadlessWorkbookReader
{
    /// <summary>
    /// The caps keep the first rows and columns of a larger range; the rest is dropped and reported
    /// in selection_note.
    /// </summary>
    private const int MaxRows = 200;
    private const int MaxColumns = 20;

    public object ReadRange(string? path, string sheet, string range)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("A workbook path is required.", nameof(path));
        if (string.IsNullOrWhiteSpace(sheet)) throw new ArgumentException("worksheet_name is required.", nameof(sheet));
        // The document is disposed when the method returns, so every value it supplies is copied
        // into strings before then.
        using var document = SpreadsheetDocument.Open(path, false);
        var workbookPart = document.WorkbookPart ?? throw new InvalidDataException("Workbook has no workbook part.");
        // The name is trimmed and matched ignoring case, and the first match wins. The output
        // reports the sheet's stored name, not the caller's spelling.
        var entry = workbookPart.Workbook?.Sheets?.Elements<Sheet>().FirstOrDefault(item => string.Equals(item.Name?.Value, sheet.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException($"Worksheet '{sheet}' does not exist.");
        var part = (WorksheetPart)workbookPart.GetPartById(entry.Id!.Value!);
        // Shared strings are kept as an array because cells refer to them by position. InnerText
        // joins the runs of rich text. A workbook without a shared string part gets an empty
        // array, so every shared cell then reads as empty.
        var shared = workbookPart.SharedStringTablePart?.SharedStringTable?.Elements<SharedStringItem>().Select(item => item.InnerText).ToArray() ?? [];
        var cells = new Dictionary<(int Column, int Row), string>();
        // Cells without a reference are skipped. TryAdd keeps the first cell when two carry the
        // same reference, and a malformed reference throws from ParseCell.
        foreach (var cell in part.Worksheet!.Descendants<Cell>())
        {
            if (cell.CellReference?.Value is { } reference) cells.TryAdd(ParseCell(reference), CellText(cell, shared));
        }

        int firstColumn, firstRow, lastColumn, lastRow;
        // The used range is the bounding box of all loaded cells, including cells whose text is
        // empty; for example, cells at B3 and D7 give B3:D7.
        if (string.IsNullOrWhiteSpace(range))
        {
            if (cells.Count == 0) throw new InvalidOperationException("Worksheet has no used range.");
            (firstColumn, firstRow) = (cells.Keys.Min(key => key.Column), cells.Keys.Min(key => key.Row));
            (lastColumn, lastRow) = (cells.Keys.Max(key => key.Column), cells.Keys.Max(key => key.Row));
        }
        else
        {
            // Dropping "$" lets $A$1:$C$5 parse like A1:C5. A single address yields one part, so
            // ends[0] and ends[^1] are the same cell, and an empty side such as "A1:" fails in
            // ParseCell.
            var ends = range.Replace("$", string.Empty, StringComparison.Ordinal).Split(':');
            if (ends.Length > 2) throw new ArgumentException("Invalid A1 range address.", nameof(range));
            (firstColumn, firstRow) = ParseCell(ends[0]);
            (lastColumn, lastRow) = ParseCell(ends[^1]);
            (firstColumn, lastColumn) = (Math.Min(firstColumn, lastColumn), Math.Max(firstColumn, lastColumn));
            (firstRow, lastRow) = (Math.Min(firstRow, lastRow), Math.Max(firstRow, lastRow));
        }

        var notes = new List<string>();
        // Example: A1:Z500 spans 500 rows and 26 columns, giving 200 rows, 20 columns and a
        // truncation note. range_address still reports the uncapped A1:Z500.
        var rowCount = Math.Min(lastRow - firstRow + 1, MaxRows);
        var columnCount = Math.Min(lastColumn - firstColumn + 1, MaxColumns);
        if (rowCount < lastRow - firstRow + 1 || columnCount < lastColumn - firstColumn + 1)
            notes.Add(string.Format(CultureInfo.InvariantCulture, "Selection truncated to {0} rows and {1} columns.", rowCount, columnCount));
        // Cells missing from the dictionary read as empty text.
        string Text(int column, int row) => cells.TryGetValue((column, row), out var text) ? text : string.Empty;
        // With one cell there is no header row; any wider or taller range treats its first row as
        // headers.
        var hasHeaderRow = rowCount > 1 || columnCount > 1;
        var headers = Enumerable.Range(0, columnCount).Select(offset =>
        {
            // A blank header falls back to its one-based position, so the third column becomes
            // "Column 3". Duplicate headers are kept as they are.
            var header = hasHeaderRow ? Text(firstColumn + offset, firstRow).Trim() : string.Empty;
            return header.Length > 0 ? header : "Column " + (offset + 1).ToString(CultureInfo.InvariantCulture);
        }).ToArray();
        // With a header row the data starts one row lower and holds one row fewer. A1:C1 therefore
        // gives headers and no data rows.
        var rows = Enumerable.Range(firstRow + (hasHeaderRow ? 1 : 0), rowCount - (hasHeaderRow ? 1 : 0)).Select(row => new
        {
            sheet_row_number = row,
            cells = Enumerable.Range(0, columnCount).Select(offset => new
            {
                column_index = offset + 1,
                header = headers[offset],
                address = Letters(firstColumn + offset) + row.ToString(CultureInfo.InvariantCulture),
                value = Text(firstColumn + offset, row)
            }).ToArray()
        }).ToArray();
        if (rows.Length == 0 && hasHeaderRow) notes.Add("Only a header row was selected.");
        return new
        {
            worksheet_name = entry.Name!.Value,
            range_address = $"{Letters(firstColumn)}{firstRow}:{Letters(lastColumn)}{lastRow}",
            anchor_cell_address = $"{Letters(firstColumn)}{firstRow}",
            selection_note = notes.Count == 0 ? null : string.Join(" ", notes),
            headers,
            rows
        };
    }

    /// <summary>Shared strings are looked up by index and booleans read as TRUE/FALSE; other cells give their stored value.</summary>
    private static string CellText(Cell cell, string[] shared)
    {
        // Inline strings keep their text in their own element rather than in the cell value.
        if (cell.DataType?.Value == CellValues.InlineString) return cell.InlineString?.InnerText ?? string.Empty;
        var raw = cell.CellValue?.Text ?? string.Empty;
        // A non-numeric or out-of-range index gives empty text instead of throwing.
        if (cell.DataType?.Value == CellValues.SharedString)
            return int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var index) && index >= 0 && index < shared.Length ? shared[index] : string.Empty;
        // Any stored value other than "1" reads as FALSE.
        if (cell.DataType?.Value == CellValues.Boolean) return raw == "1" ? "TRUE" : "FALSE";
        // Numbers, dates and other types come back as stored, so a date appears as its serial
        // number.
        return raw;
    }

    /// <summary>
    /// Letters count in bijective base 26 and lowercase is accepted: "ab12" gives column 1*26+2 =
    /// 28 and row 12. The number part allows no sign or inner spaces.
    /// </summary>
    private static (int Column, int Row) ParseCell(string address)
    {
        int index = 0, column = 0;
        var text = address.Trim();
        while (index < text.Length && char.IsAsciiLetter(text[index])) { column = column * 26 + char.ToUpperInvariant(text[index]) - 'A' + 1; index++; }
        // An address with no letters, no digits, extra characters or row 0 throws.
        if (column == 0 || !int.TryParse(text[index..], NumberStyles.None, CultureInfo.InvariantCulture, out var row) || row < 1)
            throw new ArgumentException("Invalid A1 cell address.", nameof(address));
        return (column, row);
    }

    private static string Letters(int column)
    {
        var letters = string.Empty;
        // This is the inverse of ParseCell: 28 gives (27 % 26) = 1 for 'B', then n = 27 / 26 = 1
        // for 'A', so "AB". Zero or a negative column gives an empty string.
        for (var n = column; n > 0; n = (n - 1) / 26) letters = (char)('A' + (n - 1) % 26) + letters;
        return letters;
    }
}
