using System.Globalization;
using System.Xml.Linq;

namespace CysaFen.Core
{
    /// <summary>
    /// A row in the CysaFen-Core v2 source-document ledger. Each record
    /// describes the original input file, its working copy, and the page
    /// count.
    /// </summary>
    public sealed record CysaFenDocumentRecord(
        string DocumentId,
        string OriginalPath,
        string WorkingPath,
        int PageCount)
    {
        /// <summary>Builds a document record from a &lt;sourceDocument&gt; element.</summary>
        public static CysaFenDocumentRecord FromXml(XElement element)
        {
            // A missing or unparsable pageCount leaves pageCount at 0, because TryParse sets the
            // out value to 0 when it fails.
            _ = int.TryParse((string?)element.Attribute("pageCount"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int pageCount);
            return new CysaFenDocumentRecord(
                DocumentId: (string?)element.Attribute("documentId") ?? string.Empty,
                OriginalPath: (string?)element.Attribute("originalPath") ?? string.Empty,
                WorkingPath: (string?)element.Attribute("workingPath") ?? string.Empty,
                PageCount: pageCount);
        }
    }
}
