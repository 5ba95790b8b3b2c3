/*
 * Extracts text, word positions and search hits from PDFs through Docnet's PDFium reader, and
 * plain text from other files. Each public method first checks that the file exists. For PDFs it
 * opens the document under one static lock through ReadPdf, and ReadPage turns each page's
 * characters into words with pixel boxes and offsets into a space-joined page text. GetLayout
 * pages through those words, Extract joins page texts up to a character limit, and Find maps query
 * hits back to word boxes. Non-PDF files are read whole as UTF-8, except image extensions, which
 * yield empty text.
 */
using System.Text;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Docnet.Core;
using Docnet.Core.Models;
using Docnet.Core.Readers;

namespace CysaFen.Mcp;

public sealed record PdfTextBounds(
    [property: JsonPropertyName("x")] int X,
    [property: JsonPropertyName("y")] int Y,
    [property: JsonPropertyName("width")] int Width,
    [property: JsonPropertyName("height")] int Height)
{
    /// <summary>
    /// Returns the smallest box covering every input. Min throws on an empty sequence, so callers
    /// pass at least one box. For example, (0,0,10,5) and (8,2,4,10) give (0,0,12,12).
    /// </summary>
    internal static PdfTextBounds Union(IEnumerable<PdfTextBounds> boxes)
    {
        var values = boxes.ToArray();
        var left = values.Min(box => box.X);
        var top = values.Min(box => box.Y);
        return new(left, top,
            values.Max(box => box.X + box.Width) - left,
            values.Max(box => box.Y + box.Height) - top);
    }
}

/// <summary>Reads text from PDFium-extracted documents or UTF-8 text files without starting WinForms.</summary>
/// <remarks>Image-only PDF pages contain no embedded text layer and intentionally return empty text.</remarks>
public sealed class HeadlessDocumentTextExtractor
{
    /// <summary>
    /// PDFs are opened at a scale of RenderDpi/72, so boxes are page-image pixels. For example, a
    /// 612-point-wide page is 1275 pixels wide.
    /// </summary>
    public const int RenderDpi = 150;
    /// <summary>
    /// Serializes every PDF read across all instances, so only one document is open at a time.
    /// </summary>
    private static readonly object PdfGate = new();

    public object GetLayout(string path, int page = 1, int wordOffset = 0, int maxWords = 500)
    {
        ValidatePath(path);
        if (!IsPdf(path)) throw new NotSupportedException("Document layout requires a PDF source.");
        if (wordOffset < 0) throw new ArgumentOutOfRangeException(nameof(wordOffset));
        if (maxWords is < 1 or > 2000) throw new ArgumentOutOfRangeException(nameof(maxWords), "max_words must be between 1 and 2000.");
        return ReadPdf(path, document =>
        {
            var parsed = ReadPage(document, page);
            // An offset equal to the word count is allowed and returns an empty slice. Only
            // offsets past the end throw.
            if (wordOffset > parsed.Words.Count) throw new ArgumentOutOfRangeException(nameof(wordOffset));
            var selected = parsed.Words.Skip(wordOffset).Take(maxWords).ToArray();
            var nextOffset = wordOffset + selected.Length;
            // nextOffset is null once the slice reaches the last word. For example, with 1200
            // words, offset 1000 and maxWords 500, 200 words are returned and 1200 gives null.
            return new { sourcePath = Path.GetFullPath(path), page, pageCount = document.GetPageCount(), sourceTextKind = "source_pdf", textFidelity = "embedded_text", textExtractor = "docnet_pdfium", boxCoordinateSpace = "page_image_pixels", boxOrigin = "top_left", renderDpi = RenderDpi, pageWidth = parsed.Width, pageHeight = parsed.Height, emptyTextPage = parsed.Words.Count == 0, totalWords = parsed.Words.Count, wordOffset, nextOffset = nextOffset >= parsed.Words.Count ? (int?)null : nextOffset, text = string.Join(" ", selected.Select(word => word.Text)), words = selected.Select(word => new { text = word.Text, box = word.Box }).ToArray() };
        });
    }

    public string Extract(string path, int? page = null, int? maxChars = null)
    {
        ValidatePath(path);
        var limit = maxChars ?? 20000;
        if (limit is < 1 or > 2000000) throw new ArgumentOutOfRangeException(nameof(maxChars));
        if (IsPdf(path)) return ReadPdf(path, document =>
        {
            var text = new StringBuilder();
            // A null page means every page; a given page is range-checked by ReadPage.
            var pages = page is null ? Enumerable.Range(1, document.GetPageCount()) : [page.Value];
            foreach (var number in pages)
            {
                var parsed = ReadPage(document, number);
                if (text.Length > 0) text.AppendLine();
                text.Append(parsed.Text);
                // Stops reading further pages once the limit is reached. The result is then cut to
                // exactly the limit.
                if (text.Length >= limit) break;
            }
            return text.ToString(0, Math.Min(text.Length, limit));
        });
        // Non-PDF sources count as a single page, so only null or 1 is accepted.
        if (page is not null and not 1) throw new ArgumentOutOfRangeException(nameof(page));
        var extension = Path.GetExtension(path);
        // Image files have no text layer here and return empty text without being read.
        if (extension.Equals(".png", StringComparison.OrdinalIgnoreCase) || extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase) || extension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase)) return string.Empty;
        var content = File.ReadAllText(path, Encoding.UTF8);
        return content[..Math.Min(content.Length, limit)];
    }

    public IReadOnlyList<object> Find(string path, IEnumerable<string> queries, int? maxResults = null)
    {
        ValidatePath(path);
        var limit = maxResults ?? 20;
        if (limit is < 1 or > 100) throw new ArgumentOutOfRangeException(nameof(maxResults));
        // Queries are trimmed, runs of whitespace become one space, and blanks and
        // case-insensitive duplicates are dropped. This matches page text, where words are joined
        // by single spaces.
        var terms = queries.Where(query => !string.IsNullOrWhiteSpace(query)).Select(query => Regex.Replace(query.Trim(), @"\s+", " ")).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (!IsPdf(path))
        {
            // Uses Extract's default limit, so only the first 20000 characters are searched. Each
            // query reports only its first occurrence.
            var text = Extract(path);
            return terms.Select(query => new { query, offset = text.IndexOf(query, StringComparison.OrdinalIgnoreCase) }).Where(match => match.offset >= 0).Take(limit).Select(match => (object)new { match.query, match.offset, context = Context(text, match.offset, match.query.Length) }).ToArray();
        }
        return ReadPdf(path, document =>
        {
            var matches = new List<object>();
            for (var pageNumber = 1; pageNumber <= document.GetPageCount(); pageNumber++)
            {
                var page = ReadPage(document, pageNumber);
                foreach (var query in terms)
                {
                    var offset = 0;
                    while ((offset = page.Text.IndexOf(query, offset, StringComparison.OrdinalIgnoreCase)) >= 0)
                    {
                        // Picks every word whose span overlaps the hit. For example, "world" at
                        // offset 6 overlaps a hit at offsets 8–10.
                        var words = page.Words.Where(word => word.Offset < offset + query.Length && word.Offset + word.Text.Length > offset).ToArray();
                        // Hits that overlap no word are skipped and not reported.
                        if (words.Length > 0) matches.Add(new { query, offset, context = Context(page.Text, offset, query.Length), contextHighlight = page.Text.Substring(offset, query.Length), page = pageNumber, box = PdfTextBounds.Union(words.Select(word => word.Box)), boxCoordinateSpace = "page_image_pixels", boxOrigin = "top_left", renderDpi = RenderDpi, pageWidth = page.Width, pageHeight = page.Height, sourceTextKind = "source_pdf" });
                        // The limit counts across all pages and queries, filled page by page and
                        // then in query order.
                        if (matches.Count >= limit) return matches;
                        // Skipping past the hit reports only non-overlapping occurrences.
                        offset += query.Length;
                    }
                }
            }
            return matches;
        });
    }

    private sealed record PositionedWord(string Text, PdfTextBounds Box, int Offset);
    private sealed record ParsedPage(int Width, int Height, string Text, IReadOnlyList<PositionedWord> Words);

    private static T ReadPdf<T>(string path, Func<IDocReader, T> read)
    {
        lock (PdfGate)
        {
            using var document = DocLib.Instance.GetDocReader(path, new PageDimensions(RenderDpi / 72.0));
            return read(document);
        }
    }

    private static ParsedPage ReadPage(IDocReader document, int number)
    {
        if (number < 1 || number > document.GetPageCount()) throw new ArgumentOutOfRangeException(nameof(number), "page must identify an existing 1-based PDF page.");
        // Docnet page indexes are 0-based, while callers use 1-based numbers.
        using var page = document.GetPageReader(number - 1);
        var width = page.GetPageWidth(); var height = page.GetPageHeight();
        var words = new List<PositionedWord>(); var text = new StringBuilder(); var token = new StringBuilder(); var boxes = new List<PdfTextBounds>();
        // A word's Offset is taken after the separating space is appended, so it indexes the
        // word's first character in the page text. Each token character adds one box, so Union
        // never gets an empty list.
        void Flush() { if (token.Length == 0) return; if (text.Length > 0) text.Append(' '); words.Add(new PositionedWord(token.ToString(), PdfTextBounds.Union(boxes), text.Length)); text.Append(token); token.Clear(); boxes.Clear(); }
        foreach (var item in page.GetCharacters())
        {
            // Whitespace and control characters end the current word and are not kept.
            if (char.IsWhiteSpace(item.Char) || char.IsControl(item.Char)) { Flush(); continue; }
            // Characters with zero-area boxes are left out of both the word and the page text.
            if (item.Box.Left == item.Box.Right || item.Box.Top == item.Box.Bottom) continue;
            // Each box is normalized for either orientation, padded by one pixel per side and
            // clamped to the page. For example, left 10 and right 20 become 9 and 21, a width of
            // 12.
            var left = Math.Clamp(Math.Min(item.Box.Left, item.Box.Right) - 1, 0, width);
            var top = Math.Clamp(Math.Min(item.Box.Top, item.Box.Bottom) - 1, 0, height);
            var right = Math.Clamp(Math.Max(item.Box.Left, item.Box.Right) + 1, 0, width);
            var bottom = Math.Clamp(Math.Max(item.Box.Top, item.Box.Bottom) + 1, 0, height);
            // Drops boxes that clamping collapsed, for example those lying wholly off the page.
            if (right <= left || bottom <= top) continue;
            token.Append(item.Char);
            boxes.Add(new PdfTextBounds(left, top, right - left, bottom - top));
        }
        Flush();
        return new ParsedPage(width, height, text.ToString(), words);
    }

    private static string Context(string text, int offset, int length)
    {
        // Returns up to 120 characters on each side of the match, cut short at the text's edges.
        var start = Math.Max(0, offset - 120);
        return text.Substring(start, Math.Min(text.Length - start, length + 240));
    }
    private static bool IsPdf(string path) => Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase);
    private static void ValidatePath(string path) { if (!File.Exists(path)) throw new FileNotFoundException("Document source does not exist.", path); }
}
