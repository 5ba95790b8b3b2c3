using System.Drawing;

namespace ExcelAddIn1
{
    /// <summary>
    /// A multi-document extraction region kept on a document: the same shape as the regions that
    /// MultiDocExtractForm draws, with the rectangle as fractions of the page size.
    /// </summary>
    public sealed class MultiDocExtractRegion
    {
        public string Label { get; set; }
        public RectangleF NormalizedRect { get; set; }
        public int Page { get; set; }
        public string SnipKey { get; set; }
        public string Endpoint { get; set; }
        public bool IsSumMode { get; set; }
    }
}
