/*
 * Holds two plain data carriers: a mutable tally of pages removed, documents left empty and
 * highlights dropped, and immutable event data describing a rectangle selected on one page image.
 */
using Cyotek.Windows.Forms;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Security.Cryptography;
using System.Windows.Forms;
using Docnet.Core;
using Docnet.Core.Editors;
using Docnet.Core.Exceptions;
using Docnet.Core.Models;
using Docnet.Core.Readers;
using Excel = Microsoft.Office.Interop.Excel;
using Word = Microsoft.Office.Interop.Word;
using Application = System.Windows.Forms.Application;

namespace ExcelAddIn1
{
    public sealed class PageRemovalSummary
    {
        public int PagesRemoved { get; set; }

        /// <summary>
        /// True when at least one page was removed or a document was emptied; dropped highlights
        /// alone do not make this true, since they are not checked.
        /// </summary>
        public bool AnyChanges => PagesRemoved > 0 || EmptiedDocuments.Count > 0;

        public List<DocumentEntry> EmptiedDocuments { get; } = new List<DocumentEntry>();

        /// <summary>Highlights that went with the removed pages.</summary>
        public List<HighlightEntry> DroppedHighlights { get; } = new List<HighlightEntry>();
    }

    internal sealed class ContinuousSelectionEventArgs : EventArgs
    {
        public ContinuousSelectionEventArgs(int page, Rectangle rectangleInPageImageCoordinates, string endpoint)
        {
            Page = page;
            RectangleInPageImageCoordinates = rectangleInPageImageCoordinates;
            // A null endpoint falls back to "/ocr", so Endpoint is never null; an empty string is
            // kept as given.
            Endpoint = endpoint ?? "/ocr";
        }

        public int Page { get; }
        public Rectangle RectangleInPageImageCoordinates { get; }
        public string Endpoint { get; }
    }
}
