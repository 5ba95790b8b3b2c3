namespace ExcelAddIn1
{
    /// <summary>
    /// Pixel rectangle of a saved highlight, in page image coordinates.
    /// </summary>
    public sealed class DocumentStateRectangle
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }

    /// <summary>
    /// Rectangle as fractions (0..1) of the page width and height.
    /// </summary>
    public sealed class DocumentStateNormalizedRectangle
    {
        public float X { get; set; }
        public float Y { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }
    }
}
