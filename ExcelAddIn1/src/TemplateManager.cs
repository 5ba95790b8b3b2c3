namespace ExcelAddIn1
{
    /// <summary>
    /// The Find Sums ribbon button keeps one instance and asks it for the open-file filter. The
    /// filter lists the file types DocumentManager can load: images, PDFs and Word documents
    /// (converted to PDF on load).
    /// </summary>
    internal sealed class TemplateManager
    {
        public static string GetSupportedOpenFileFilter()
        {
            return "Images and documents|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.pdf;*.doc;*.docx";
        }
    }
}
