using System;
using System.IO;

namespace ExcelAddIn1
{
    /// <summary>
    /// What the audit sheet records about one document: its name, where it came from, its kind
    /// and page count. Taken when the document is imported or removed.
    /// </summary>
    internal sealed class DocumentAuditInfo
    {
        public string DisplayName { get; private set; }
        public string OriginalPath { get; private set; }
        public DocumentType Type { get; private set; }
        public int PageCount { get; private set; }

        /// <summary>
        /// Null for a null document. The name falls back to the file name of the original path.
        /// </summary>
        public static DocumentAuditInfo FromDocument(DocumentEntry document)
        {
            if (document == null)
            {
                return null;
            }

            string path = document.OriginalPath ?? document.WorkingPath;
            string name = document.DisplayName;
            if (string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(path))
            {
                try { name = Path.GetFileName(path); }
                catch (ArgumentException) { name = path; }
            }

            return new DocumentAuditInfo
            {
                DisplayName = name ?? string.Empty,
                OriginalPath = path ?? string.Empty,
                Type = document.Type,
                PageCount = Math.Max(0, document.PageCount)
            };
        }
    }
}
