/*
 * Plain mutable data classes hold one document's recorded state: its paths, type, page count,
 * template identity, source hash, and two lists of page-anchored entries, highlights and
 * multi-document extract regions. The classes have no behaviour, so any validation or consistency
 * between fields is left to the code that fills them.
 */
using System;
using System.Collections.Generic;

namespace ExcelAddIn1
{
    public sealed class DocumentStateDocument
    {
        public string OriginalPath { get; set; }
        public string RelativeOriginalPath { get; set; }
        public string WorkingPath { get; set; }
        public string RelativeWorkingPath { get; set; }
        public bool OwnsWorkingPath { get; set; }
        public DocumentType Type { get; set; }
        public int PageCount { get; set; }
        public string TemplateId { get; set; }
        public string TemplateVersion { get; set; }
        public string SourceSha256 { get; set; }
        /// <summary>
        /// The list starts empty, so a new instance can be appended to without a null check, though
        /// the public setter can still replace it with null.
        /// </summary>
        public List<DocumentStateHighlight> Highlights { get; set; } = new List<DocumentStateHighlight>();
        public List<DocumentStateMultiDocRegion> MultiDocExtractRegions { get; set; } = new List<DocumentStateMultiDocRegion>();
    }

    public sealed class DocumentStateHighlight
    {
        public string SnipId { get; set; }
        public int Page { get; set; }
        /// <summary>
        /// Highlights store a DocumentStateRectangle while regions store a
        /// DocumentStateNormalizedRectangle, so moving an entry between the two lists needs a
        /// conversion.
        /// </summary>
        public DocumentStateRectangle Rect { get; set; }
        public string Color { get; set; }
        public string SnipEndpoint { get; set; }
        public bool IsSumSnip { get; set; }
        public string WorkbookPath { get; set; }
        public string WorksheetName { get; set; }
        public string CellAddress { get; set; }
        public string Note { get; set; }
        public bool IsRedaction { get; set; }
        public bool ShowNoteOnImage { get; set; }
        public string NoteTextColor { get; set; }
        public string NoteBackgroundColor { get; set; }
        public float NoteFontSize { get; set; }
        public bool IsNoteHighlight { get; set; }
        public int LinkedTableRowCount { get; set; }
        public int LinkedTableColumnCount { get; set; }
    }

    /// <summary>
    /// Each region carries its own page number.
    /// </summary>
    public sealed class DocumentStateMultiDocRegion
    {
        public string Label { get; set; }
        public int Page { get; set; }
        public DocumentStateNormalizedRectangle NormalizedRect { get; set; }
        public string SnipKey { get; set; }
        public string Endpoint { get; set; }
        public bool IsSumMode { get; set; }
    }
}
