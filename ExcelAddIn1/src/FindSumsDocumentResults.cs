/*
 * Holds one document and its found sums; the list starts empty.
 */
using System.Collections.Generic;
using CysaFen.Core;

namespace ExcelAddIn1
{
    public sealed class FindSumsDocumentResults
    {
        public DocumentEntry Document { get; set; }
        public List<SumResult> Sums { get; set; } = new();
    }
}
