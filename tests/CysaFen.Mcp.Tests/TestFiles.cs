/*
 * Builds the fixture files in a fresh temporary folder each time it is constructed: an OpenXml
 * workbook with one sheet, a PDF assembled by hand, and a PNG from a fixed base64 string. Json and
 * CellText let tests inspect tool results and saved cells, and Dispose removes the folder.
 */
using System.Text;
using System.Text.Json;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using CysaFen.Mcp;

namespace CysaFen.Mcp.Tests;

/// <summary>A temp folder holding a workbook, a one-page PDF with text and a PNG, made by the test.</summary>
internal sealed class TestFiles : IDisposable
{
    /// <summary>
    /// Created once per instance; the file paths below are derived from it.
    /// </summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory("cysafen-mcp-").FullName;
    public string Workbook => Path.Combine(Folder, "Audit.xlsx");
    public string Pdf => Path.Combine(Folder, "invoice.pdf");
    public string Png => Path.Combine(Folder, "scan.png");
    /// <summary>
    /// A new headless target pointing at the workbook is made on each read.
    /// </summary>
    public WorkbookTargetInput Target => new() { Kind = "headless", Path = Workbook };

    public TestFiles()
    {
        // Sheet1: a header row, one invoice row, a hand-entered note in C2 and a formula in B3.
        using (var document = SpreadsheetDocument.Create(Workbook, SpreadsheetDocumentType.Workbook))
        {
            var workbookPart = document.AddWorkbookPart();
            // Sheets must exist here, because the sheet entry is appended to it once the part is
            // built.
            workbookPart.Workbook = new Workbook(new Sheets());
            var sheetPart = workbookPart.AddNewPart<WorksheetPart>();
            sheetPart.Worksheet = new Worksheet(new SheetData(
                new Row(Text("A1", "Invoice"), Text("B1", "Amount"), Text("C1", "Note")) { RowIndex = 1 },
                new Row(Text("A2", "INV-1"), new Cell { CellReference = "B2", CellValue = new CellValue("1234.56") }, Text("C2", "checked by hand")) { RowIndex = 2 },
                new Row(new Cell { CellReference = "B3", CellFormula = new CellFormula("SUM(B2)") }) { RowIndex = 3 }));
            // The relationship id links the sheet entry to its part; CellText follows the same id
            // back.
            workbookPart.Workbook.Sheets!.Append(new Sheet { Name = "Sheet1", SheetId = 1, Id = workbookPart.GetIdOfPart(sheetPart) });
        }
        File.WriteAllBytes(Pdf, MakePdf("Invoice INV-1 total 1234.56"));
        File.WriteAllBytes(Png, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg=="));
    }

    /// <summary>
    /// Inline strings need no shared-string part, and CellText reads them through InlineString.
    /// </summary>
    private static Cell Text(string reference, string text) =>
        new() { CellReference = reference, DataType = CellValues.InlineString, InlineString = new InlineString(new DocumentFormat.OpenXml.Spreadsheet.Text(text)) };

    /// <summary>A one-page PDF that shows the text in Helvetica, with a correct cross-reference table.</summary>
    private static byte[] MakePdf(string text)
    {
        // Draws the text in font F1 at 24 points, starting at 72,700 on a 612 by 792 page.
        var content = $"BT /F1 24 Tf 72 700 Td ({text}) Tj ET";
        string[] objects =
        [
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
            $"<< /Length {content.Length} >>\nstream\n{content}\nendstream",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>"
        ];
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Length; i++)
        {
            // The builder's length is the byte offset of the object about to be written, since
            // every character becomes one byte; the first is 9, the length of the header line.
            offsets.Add(pdf.Length);
            // Objects are numbered i + 1, so object 1 is the catalog that the trailer's Root
            // names.
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = pdf.Length;
        // The count includes the free entry 0, with generation 65535, that every cross-reference
        // table starts with.
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        // Each entry is 20 bytes, for example "0000000009 00000 n " plus a newline for the first
        // object.
        foreach (var offset in offsets) pdf.Append($"{offset:D10} 00000 n \n");
        // startxref gives the byte offset of the xref keyword recorded just before the table.
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }

    /// <summary>Tool results are anonymous objects; their JSON is what a client sees.</summary>
    public static JsonElement Json(object result) => JsonSerializer.SerializeToElement(result);

    public static string CellText(string workbook, string reference)
    {
        using var document = SpreadsheetDocument.Open(workbook, false);
        var workbookPart = document.WorkbookPart!;
        var sheet = workbookPart.Workbook!.Sheets!.Elements<Sheet>().First(item => item.Name == "Sheet1");
        var cell = ((WorksheetPart)workbookPart.GetPartById(sheet.Id!)).Worksheet!.Descendants<Cell>()
            .FirstOrDefault(item => item.CellReference?.Value == reference);
        // Inline text is returned first, then the stored value, else empty, so the formula cell B3
        // yields an empty string.
        return cell?.InlineString?.InnerText ?? cell?.CellValue?.Text ?? string.Empty;
    }

    public void Dispose()
    {
        // An IOException during cleanup does not fail the test; other exceptions still propagate.
        try { Directory.Delete(Folder, recursive: true); } catch (IOException) { }
    }
}
