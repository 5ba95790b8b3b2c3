/*
 * Stores three kinds of add-in state as XML elements in the workbook state namespace: page
 * highlights (snips), multi-document regions and agent run manifests. CysaFenHighlightState also
 * converts to and from the runtime HighlightEntry, changing hex color strings to System.Drawing
 * colors and copying lists so the two objects share no collections. On every path (writing,
 * reading, converting in either direction) the review status string is derived from the legacy
 * reviewed flag together with the current status. Blank string fields are never written as
 * attributes, so they read back as null. Numbers are parsed through the CysaFenWorkbookState
 * helpers, with a default for each attribute.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using CysaFen.Core;

namespace ExcelAddIn1
{
    /// <summary>
    /// Persisted snapshot of one highlight: a rectangle on a page, an optional link to a worksheet
    /// cell, note styling, table column layout and review data. Colors are kept as hex strings
    /// here; HighlightEntry holds parsed System.Drawing colors.
    /// </summary>
    public sealed class CysaFenHighlightState
    {
        public string SnipId { get; set; }
        /// <summary>
        /// Defaults to 1. Serialization and both load paths clamp it to at least 1, so a page of 0
        /// or -2 becomes 1.
        /// </summary>
        public int Page { get; set; } = 1;
        /// <summary>
        /// May be null. ToXElement then writes no geometry attributes, but FromXElement always
        /// builds a rect and uses 0 for each missing attribute, so a null rect comes back as a
        /// zero-sized one.
        /// </summary>
        public CysaFenRectState Rect { get; set; }
        /// <summary>
        /// Hex text. ToHighlightEntry falls back to RGB (33,150,243) when it is missing or fails to
        /// parse.
        /// </summary>
        public string Color { get; set; }
        public string SnipEndpoint { get; set; }
        public bool IsSumSnip { get; set; }
        public string WorkbookPath { get; set; }
        public string WorksheetName { get; set; }
        public string WorksheetCodeName { get; set; }
        public string CellAddress { get; set; }
        public string AnchorName { get; set; }
        public string Note { get; set; }
        public bool IsRedaction { get; set; }
        public bool ShowNoteOnImage { get; set; }
        public string NoteTextColor { get; set; }
        public string NoteBackgroundColor { get; set; }
        /// <summary>
        /// A value of 0 or less means unset. It is not written, and ToHighlightEntry replaces it
        /// with Utils.DefaultNoteFontSize.
        /// </summary>
        public float NoteFontSize { get; set; }
        public bool IsNoteHighlight { get; set; }
        public bool IsTableCellReferenceOverlay { get; set; }
        public int LinkedTableRowCount { get; set; }
        public int LinkedTableColumnCount { get; set; }
        public string TableSnipEndpoint { get; set; }
        public bool IsReviewed { get; set; }
        public DateTime? ReviewedUtc { get; set; }
        public string ReviewedBy { get; set; }
        public string ExtractedBy { get; set; }
        /// <summary>
        /// Written as comma-separated invariant text. No range check is applied on either save or
        /// load.
        /// </summary>
        public List<float> NormalizedColumnBoundaries { get; set; } = new List<float>();
        /// <summary>
        /// Each separator is a polyline of points. On load, every coordinate must lie within [0,1]
        /// or the whole list is dropped.
        /// </summary>
        public List<TableColumnSeparator> NormalizedColumnSeparators { get; set; } = new List<TableColumnSeparator>();
        /// <summary>
        /// Starts as "Open". It is reconciled with IsReviewed whenever the state is saved, loaded
        /// or converted.
        /// </summary>
        public string ReviewStatus { get; set; } = "Open";
        public List<SnipReviewComment> ReviewComments { get; set; } = new List<SnipReviewComment>();
        public string TaskId { get; set; }

        /// <summary>
        /// Needs both the cell address and the sheet name to be non-blank. WorkbookPath and
        /// AnchorName are not checked.
        /// </summary>
        public bool HasLinkedCell => !string.IsNullOrWhiteSpace(CellAddress) && !string.IsNullOrWhiteSpace(WorksheetName);

        /// <summary>
        /// The order matters. The status is first derived from the legacy flag plus the current
        /// status, and the flag is then recomputed from that status. Afterwards IsReviewed always
        /// equals IsAccepted(ReviewStatus).
        /// </summary>
        public void SyncReviewedFromStatus()
        {
            ReviewStatus = SnipReviewStatus.FromLegacyReviewed(IsReviewed, ReviewStatus);
            IsReviewed = SnipReviewStatus.IsAccepted(ReviewStatus);
        }

        public XElement ToXElement()
        {
            // Runs first so that the isReviewed and reviewStatus attributes agree. Note that
            // saving therefore changes this object's own review fields.
            SyncReviewedFromStatus();
            XElement element = new XElement(CysaFenWorkbookState.Ns + "highlight",
                new XAttribute("snipId", SnipId ?? string.Empty),
                new XAttribute("page", Math.Max(1, Page)),
                new XAttribute("isSumSnip", IsSumSnip),
                new XAttribute("isRedaction", IsRedaction),
                new XAttribute("showNoteOnImage", ShowNoteOnImage),
                new XAttribute("isNoteHighlight", IsNoteHighlight),
                new XAttribute("isTableCellReferenceOverlay", IsTableCellReferenceOverlay),
                new XAttribute("linkedTableRowCount", Math.Max(0, LinkedTableRowCount)),
                new XAttribute("linkedTableColumnCount", Math.Max(0, LinkedTableColumnCount)),
                new XAttribute("isReviewed", IsReviewed),
                new XAttribute("reviewStatus", SnipReviewStatus.Normalize(ReviewStatus)));

            // The rectangle is written as four integer attributes only when it exists. Loading
            // still creates a rect in either case.
            if (Rect != null)
            {
                element.Add(new XAttribute("x", Rect.X));
                element.Add(new XAttribute("y", Rect.Y));
                element.Add(new XAttribute("width", Rect.Width));
                element.Add(new XAttribute("height", Rect.Height));
            }

            // SetAttr drops null or whitespace values. For example, a Note of "  " produces no
            // attribute and loads back as null.
            SetAttr(element, "color", Color);
            SetAttr(element, "snipEndpoint", SnipEndpoint);
            SetAttr(element, "workbookPath", WorkbookPath);
            SetAttr(element, "worksheetName", WorksheetName);
            SetAttr(element, "worksheetCodeName", WorksheetCodeName);
            SetAttr(element, "cellAddress", CellAddress);
            SetAttr(element, "anchorName", AnchorName);
            SetAttr(element, "note", Note);
            SetAttr(element, "noteTextColor", NoteTextColor);
            SetAttr(element, "noteBackgroundColor", NoteBackgroundColor);
            SetAttr(element, "tableSnipEndpoint", TableSnipEndpoint);
            SetAttr(element, "reviewedBy", ReviewedBy);
            SetAttr(element, "extractedBy", ExtractedBy);
            SetAttr(element, "taskId", TaskId);
            // G9 keeps enough significant digits for a float to round-trip exactly, and the
            // invariant culture fixes "." as the decimal separator.
            if (NoteFontSize > 0f)
            {
                element.SetAttributeValue("noteFontSize", NoteFontSize.ToString("G9", CultureInfo.InvariantCulture));
            }

            if (ReviewedUtc.HasValue)
            {
                // A Local or Unspecified DateTime is converted to UTC first. "O" then writes the
                // round-trip format with a trailing Z.
                element.SetAttributeValue("reviewedUtc", ReviewedUtc.Value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
            }

            // Example: boundaries [0.25, 0.5] are written as the element text "0.25,0.5". An empty
            // or null list writes no element.
            if (NormalizedColumnBoundaries != null && NormalizedColumnBoundaries.Count > 0)
            {
                element.Add(new XElement(CysaFenWorkbookState.Ns + "columnBoundaries",
                    string.Join(",", NormalizedColumnBoundaries.Select(f => f.ToString("G9", CultureInfo.InvariantCulture)))));
            }

            if (NormalizedColumnSeparators != null && NormalizedColumnSeparators.Count > 0)
            {
                XElement separatorsElement = new XElement(CysaFenWorkbookState.Ns + "columnSeparators");
                foreach (TableColumnSeparator separator in NormalizedColumnSeparators)
                {
                    XElement separatorElement = new XElement(CysaFenWorkbookState.Ns + "separator");
                    // A null separator is written as an empty separator element with no points.
                    // When it is read back, ReadColumnSeparators rejects any separator with fewer
                    // than two points.
                    foreach (System.Drawing.PointF point in separator?.Points ?? new List<System.Drawing.PointF>())
                    {
                        separatorElement.Add(new XElement(CysaFenWorkbookState.Ns + "point",
                            new XAttribute("x", point.X.ToString("G9", CultureInfo.InvariantCulture)),
                            new XAttribute("y", point.Y.ToString("G9", CultureInfo.InvariantCulture))));
                    }

                    separatorsElement.Add(separatorElement);
                }

                element.Add(separatorsElement);
            }

            if (ReviewComments != null && ReviewComments.Count > 0)
            {
                XElement commentsElement = new XElement(CysaFenWorkbookState.Ns + "reviewComments");
                foreach (SnipReviewComment comment in ReviewComments)
                {
                    // Null comments are skipped, so the comments element may end up with fewer
                    // children than the list, or none.
                    if (comment != null)
                    {
                        commentsElement.Add(comment.ToXElement());
                    }
                }

                element.Add(commentsElement);
            }

            return element;
        }

        /// <summary>
        /// Returns null for a null element. Every other element yields a state, using defaults for
        /// anything missing or unparseable.
        /// </summary>
        public static CysaFenHighlightState FromXElement(XElement element)
        {
            if (element == null)
            {
                return null;
            }

            CysaFenHighlightState state = new CysaFenHighlightState
            {
                SnipId = (string)element.Attribute("snipId") ?? Guid.NewGuid().ToString("N"),
                Page = Math.Max(1, CysaFenWorkbookState.ParseInt(element.Attribute("page"), 1)),
                Rect = new CysaFenRectState
                {
                    X = CysaFenWorkbookState.ParseInt(element.Attribute("x"), 0),
                    Y = CysaFenWorkbookState.ParseInt(element.Attribute("y"), 0),
                    Width = CysaFenWorkbookState.ParseInt(element.Attribute("width"), 0),
                    Height = CysaFenWorkbookState.ParseInt(element.Attribute("height"), 0)
                },
                Color = (string)element.Attribute("color"),
                SnipEndpoint = (string)element.Attribute("snipEndpoint"),
                IsSumSnip = CysaFenWorkbookState.ParseBool(element.Attribute("isSumSnip"), false),
                WorkbookPath = (string)element.Attribute("workbookPath"),
                WorksheetName = (string)element.Attribute("worksheetName"),
                WorksheetCodeName = (string)element.Attribute("worksheetCodeName"),
                CellAddress = (string)element.Attribute("cellAddress"),
                AnchorName = (string)element.Attribute("anchorName"),
                Note = (string)element.Attribute("note"),
                IsRedaction = CysaFenWorkbookState.ParseBool(element.Attribute("isRedaction"), false),
                ShowNoteOnImage = CysaFenWorkbookState.ParseBool(element.Attribute("showNoteOnImage"), false),
                NoteTextColor = (string)element.Attribute("noteTextColor"),
                NoteBackgroundColor = (string)element.Attribute("noteBackgroundColor"),
                NoteFontSize = CysaFenWorkbookState.ParseFloat(element.Attribute("noteFontSize"), 0f),
                IsNoteHighlight = CysaFenWorkbookState.ParseBool(element.Attribute("isNoteHighlight"), false),
                IsTableCellReferenceOverlay = CysaFenWorkbookState.ParseBool(element.Attribute("isTableCellReferenceOverlay"), false),
                LinkedTableRowCount = CysaFenWorkbookState.ParseInt(element.Attribute("linkedTableRowCount"), 0),
                LinkedTableColumnCount = CysaFenWorkbookState.ParseInt(element.Attribute("linkedTableColumnCount"), 0),
                TableSnipEndpoint = (string)element.Attribute("tableSnipEndpoint"),
                IsReviewed = CysaFenWorkbookState.ParseBool(element.Attribute("isReviewed"), false),
                ReviewedUtc = CysaFenWorkbookState.ParseDateTimeUtc(element.Attribute("reviewedUtc")),
                ReviewedBy = (string)element.Attribute("reviewedBy"),
                ExtractedBy = (string)element.Attribute("extractedBy"),
                ReviewStatus = (string)element.Attribute("reviewStatus"),
                TaskId = (string)element.Attribute("taskId")
            };

            // Same reconciliation as SyncReviewedFromStatus, done inline: the status comes from
            // the loaded flag and raw status, and the flag is then recomputed from the status.
            state.ReviewStatus = SnipReviewStatus.FromLegacyReviewed(state.IsReviewed, state.ReviewStatus);
            state.IsReviewed = SnipReviewStatus.IsAccepted(state.ReviewStatus);

            // Casting an absent element to string gives null, which skips the block.
            string boundaries = (string)element.Element(CysaFenWorkbookState.Ns + "columnBoundaries");
            if (!string.IsNullOrWhiteSpace(boundaries))
            {
                // Empty entries are dropped and unparseable parts are skipped one by one. For
                // example, "0.2,,abc,0.7" loads as [0.2, 0.7].
                foreach (string part in boundaries.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (float.TryParse(part.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
                    {
                        state.NormalizedColumnBoundaries.Add(value);
                    }
                }
            }

            // Replaces the default empty list. The result is never null, even when the element is
            // absent.
            state.NormalizedColumnSeparators = ReadColumnSeparators(element.Element(CysaFenWorkbookState.Ns + "columnSeparators"));

            XElement commentsElement = element.Element(CysaFenWorkbookState.Ns + "reviewComments");
            if (commentsElement != null)
            {
                // Only reviewComment children in the workbook namespace are read. Comments that
                // FromXElement rejects as null are left out.
                foreach (XElement commentElement in commentsElement.Elements(CysaFenWorkbookState.Ns + "reviewComment"))
                {
                    SnipReviewComment comment = SnipReviewComment.FromXElement(commentElement);
                    if (comment != null)
                    {
                        state.ReviewComments.Add(comment);
                    }
                }
            }

            return state;
        }

        /// <summary>
        /// All-or-nothing: any bad point, or any separator with fewer than two points, returns an
        /// empty list and discards separators already accepted. For example, if the first separator
        /// is valid and the second has a point with x = 1.2, the result is empty. A null element
        /// also yields an empty list.
        /// </summary>
        private static List<TableColumnSeparator> ReadColumnSeparators(XElement element)
        {
            var separators = new List<TableColumnSeparator>();
            if (element == null)
            {
                return separators;
            }

            foreach (XElement separatorElement in element.Elements(CysaFenWorkbookState.Ns + "separator"))
            {
                var separator = new TableColumnSeparator();
                foreach (XElement pointElement in separatorElement.Elements(CysaFenWorkbookState.Ns + "point"))
                {
                    // A missing attribute casts to null, and float.TryParse fails on null, so an
                    // absent x or y counts as invalid. NaN and infinity are parsed successfully
                    // and must be rejected explicitly.
                    if (!float.TryParse((string)pointElement.Attribute("x"), NumberStyles.Float, CultureInfo.InvariantCulture, out float x) ||
                        !float.TryParse((string)pointElement.Attribute("y"), NumberStyles.Float, CultureInfo.InvariantCulture, out float y) ||
                        float.IsNaN(x) || float.IsInfinity(x) || float.IsNaN(y) || float.IsInfinity(y) ||
                        x < 0f || x > 1f || y < 0f || y > 1f)
                    {
                        return new List<TableColumnSeparator>();
                    }

                    separator.Points.Add(new System.Drawing.PointF(x, y));
                }

                // Checked after all of this separator's points are read, so a separator element
                // with zero or one point invalidates the whole set.
                if (separator.Points.Count < 2)
                {
                    return new List<TableColumnSeparator>();
                }

                separators.Add(separator);
            }

            return separators;
        }

        /// <summary>
        /// Writes an attribute only when the value is non-blank, which keeps empty fields out of
        /// the XML.
        /// </summary>
        private static void SetAttr(XElement element, string name, string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                element.SetAttributeValue(name, value);
            }
        }

        /// <summary>
        /// Builds a runtime HighlightEntry. Hex strings become colors with defaults, the boundary
        /// list becomes a fresh array, separators are cloned through
        /// TableColumnSeparatorGeometry.Clone and comments are cloned individually. Page and
        /// IsReviewed are copied without clamping or syncing. ReviewStatus is re-derived from the
        /// current flag and status.
        /// </summary>
        public HighlightEntry ToHighlightEntry()
        {
            return new HighlightEntry
            {
                SnipId = SnipId,
                Page = Page,
                Rect = Rect != null ? Rect.ToRectangle() : System.Drawing.Rectangle.Empty,
                Color = Utils.TryParseHex(Color, out System.Drawing.Color parsedColor) ? parsedColor : System.Drawing.Color.FromArgb(33, 150, 243),
                SnipEndpoint = SnipEndpoint,
                IsSumSnip = IsSumSnip,
                WorkbookPath = WorkbookPath,
                WorksheetName = WorksheetName,
                WorksheetCodeName = WorksheetCodeName,
                CellAddress = CellAddress,
                AnchorName = AnchorName,
                Note = Note,
                IsRedaction = IsRedaction,
                ShowNoteOnImage = ShowNoteOnImage,
                NoteTextColor = Utils.TryParseHex(NoteTextColor, out System.Drawing.Color noteTextColor) ? noteTextColor : Utils.DefaultNoteTextColor,
                NoteBackgroundColor = Utils.TryParseHex(NoteBackgroundColor, out System.Drawing.Color noteBackgroundColor) ? noteBackgroundColor : Utils.DefaultNoteBackgroundColor,
                NoteFontSize = NoteFontSize > 0f ? NoteFontSize : Utils.DefaultNoteFontSize,
                IsNoteHighlight = IsNoteHighlight,
                IsTableCellReferenceOverlay = IsTableCellReferenceOverlay,
                LinkedTableRowCount = LinkedTableRowCount,
                LinkedTableColumnCount = LinkedTableColumnCount,
                NormalizedColumnBoundaries = NormalizedColumnBoundaries != null ? NormalizedColumnBoundaries.ToArray() : Array.Empty<float>(),
                NormalizedColumnSeparators = TableColumnSeparatorGeometry.Clone(NormalizedColumnSeparators),
                TableSnipEndpoint = TableSnipEndpoint,
                IsReviewed = IsReviewed,
                ReviewedUtc = ReviewedUtc,
                ReviewedBy = ReviewedBy,
                ExtractedBy = ExtractedBy,
                ReviewStatus = SnipReviewStatus.FromLegacyReviewed(IsReviewed, ReviewStatus),
                ReviewComments = ReviewComments != null
                    ? ReviewComments.Select(CloneComment).Where(c => c != null).ToList()
                    : new List<SnipReviewComment>(),
                TaskId = TaskId,
            };
        }

        /// <summary>
        /// Inverse of ToHighlightEntry. It returns null for a null entry, gives a blank SnipId a
        /// new GUID, clamps Page to 1 or more, and converts colors to hex through Utils.ToHex.
        /// </summary>
        public static CysaFenHighlightState FromHighlightEntry(HighlightEntry highlight)
        {
            if (highlight == null)
            {
                return null;
            }

            var state = new CysaFenHighlightState
            {
                SnipId = string.IsNullOrWhiteSpace(highlight.SnipId) ? Guid.NewGuid().ToString("N") : highlight.SnipId,
                Page = Math.Max(1, highlight.Page),
                Rect = CysaFenRectState.FromRectangle(highlight.Rect),
                Color = Utils.ToHex(highlight.Color),
                SnipEndpoint = highlight.SnipEndpoint,
                IsSumSnip = highlight.IsSumSnip,
                WorkbookPath = highlight.WorkbookPath,
                WorksheetName = highlight.WorksheetName,
                WorksheetCodeName = highlight.WorksheetCodeName,
                CellAddress = highlight.CellAddress,
                AnchorName = highlight.AnchorName,
                Note = highlight.Note,
                IsRedaction = highlight.IsRedaction,
                ShowNoteOnImage = highlight.ShowNoteOnImage,
                NoteTextColor = Utils.ToHex(highlight.NoteTextColor),
                NoteBackgroundColor = Utils.ToHex(highlight.NoteBackgroundColor),
                NoteFontSize = highlight.NoteFontSize,
                IsNoteHighlight = highlight.IsNoteHighlight,
                IsTableCellReferenceOverlay = highlight.IsTableCellReferenceOverlay,
                LinkedTableRowCount = highlight.LinkedTableRowCount,
                LinkedTableColumnCount = highlight.LinkedTableColumnCount,
                NormalizedColumnBoundaries = highlight.NormalizedColumnBoundaries != null ? highlight.NormalizedColumnBoundaries.ToList() : new List<float>(),
                NormalizedColumnSeparators = TableColumnSeparatorGeometry.Clone(highlight.NormalizedColumnSeparators),
                TableSnipEndpoint = highlight.TableSnipEndpoint,
                IsReviewed = highlight.IsReviewed,
                ReviewedUtc = highlight.ReviewedUtc,
                ReviewedBy = highlight.ReviewedBy,
                ExtractedBy = highlight.ExtractedBy,
                ReviewStatus = SnipReviewStatus.FromLegacyReviewed(highlight.IsReviewed, highlight.ReviewStatus)
            };

            // Set after the initializer. Null comments are dropped, and each remaining one is
            // copied by CloneComment.
            state.ReviewComments = highlight.ReviewComments != null
                ? highlight.ReviewComments.Select(CloneComment).Where(c => c != null).ToList()
                : new List<SnipReviewComment>();
            state.TaskId = highlight.TaskId;
            // Runs FromLegacyReviewed a second time, now over the status derived above, and then
            // sets IsReviewed from IsAccepted. The entry's own IsReviewed value is therefore not
            // kept as given.
            state.SyncReviewedFromStatus();

            return state;
        }

        /// <summary>
        /// Copies the five fields into a new comment, so the source and target lists never share
        /// comment instances. Returns null for null, which callers then filter out.
        /// </summary>
        private static SnipReviewComment CloneComment(SnipReviewComment comment)
        {
            if (comment == null)
            {
                return null;
            }

            return new SnipReviewComment
            {
                CommentId = comment.CommentId,
                Author = comment.Author,
                Body = comment.Body,
                CreatedUtc = comment.CreatedUtc,
                Kind = comment.Kind
            };
        }
    }

    /// <summary>
    /// Integer rectangle used for highlight geometry. Both conversions copy the fields directly
    /// without clamping, so negative widths or heights pass through unchanged.
    /// </summary>
    public sealed class CysaFenRectState
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }

        public System.Drawing.Rectangle ToRectangle()
        {
            return new System.Drawing.Rectangle(X, Y, Width, Height);
        }

        public static CysaFenRectState FromRectangle(System.Drawing.Rectangle rect)
        {
            return new CysaFenRectState
            {
                X = rect.X,
                Y = rect.Y,
                Width = rect.Width,
                Height = rect.Height
            };
        }
    }

    /// <summary>
    /// Float-based rectangle for a labeled region on one page. It is written with G9 invariant
    /// formatting, and its label, snip key and endpoint are optional.
    /// </summary>
    public sealed class CysaFenMultiDocRegionState
    {
        public string Label { get; set; }
        /// <summary>
        /// Defaults to 0 in memory, but it is written and read clamped to at least 1.
        /// </summary>
        public int Page { get; set; }
        public float X { get; set; }
        public float Y { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }
        public string SnipKey { get; set; }
        public string Endpoint { get; set; }
        public bool IsSumMode { get; set; }

        /// <summary>
        /// Optional attributes are passed as null when blank, and XElement ignores null content, so
        /// they are simply omitted.
        /// </summary>
        public XElement ToXElement()
        {
            return new XElement(CysaFenWorkbookState.Ns + "region",
                new XAttribute("page", Math.Max(1, Page)),
                new XAttribute("x", X.ToString("G9", CultureInfo.InvariantCulture)),
                new XAttribute("y", Y.ToString("G9", CultureInfo.InvariantCulture)),
                new XAttribute("width", Width.ToString("G9", CultureInfo.InvariantCulture)),
                new XAttribute("height", Height.ToString("G9", CultureInfo.InvariantCulture)),
                new XAttribute("isSumMode", IsSumMode),
                string.IsNullOrWhiteSpace(Label) ? null : new XAttribute("label", Label),
                string.IsNullOrWhiteSpace(SnipKey) ? null : new XAttribute("snipKey", SnipKey),
                string.IsNullOrWhiteSpace(Endpoint) ? null : new XAttribute("endpoint", Endpoint));
        }

        /// <summary>
        /// Returns null for a null element. Missing coordinates default to 0f and a missing
        /// isSumMode to false.
        /// </summary>
        public static CysaFenMultiDocRegionState FromXElement(XElement element)
        {
            if (element == null)
            {
                return null;
            }

            return new CysaFenMultiDocRegionState
            {
                Label = (string)element.Attribute("label"),
                Page = Math.Max(1, CysaFenWorkbookState.ParseInt(element.Attribute("page"), 1)),
                X = CysaFenWorkbookState.ParseFloat(element.Attribute("x"), 0f),
                Y = CysaFenWorkbookState.ParseFloat(element.Attribute("y"), 0f),
                Width = CysaFenWorkbookState.ParseFloat(element.Attribute("width"), 0f),
                Height = CysaFenWorkbookState.ParseFloat(element.Attribute("height"), 0f),
                SnipKey = (string)element.Attribute("snipKey"),
                Endpoint = (string)element.Attribute("endpoint"),
                IsSumMode = CysaFenWorkbookState.ParseBool(element.Attribute("isSumMode"), false)
            };
        }
    }

    /// <summary>
    /// Record of an agent run and its tasks. Timestamps are held as raw strings and are neither
    /// parsed nor validated here, and the task list is nested as child elements.
    /// </summary>
    public sealed class CysaFenAgentRunManifest
    {
        public string RunId { get; set; }
        public string RequestId { get; set; }
        public string WorkbookId { get; set; }
        public string Status { get; set; }
        public string StatusMessage { get; set; }
        /// <summary>
        /// Defaults to "external_agent", and FromXElement applies the same value when the attribute
        /// is missing.
        /// </summary>
        public string ReasoningOwner { get; set; } = "external_agent";
        public string ClientName { get; set; }
        public string ModelLabel { get; set; }
        public string CreatedUtc { get; set; }
        public string LastActivityUtc { get; set; }
        public string LeaseExpiresUtc { get; set; }
        public string CompletedUtc { get; set; }
        /// <summary>
        /// Defaults to 3. It is written clamped to at least 1, and loading uses 3 when the
        /// attribute is missing and then clamps to at least 1.
        /// </summary>
        public int MaxPasses { get; set; } = 3;
        public List<CysaFenAgentTaskManifest> Tasks { get; set; } = new List<CysaFenAgentTaskManifest>();

        /// <summary>
        /// Copies every field. The task list becomes a new list of cloned tasks with null entries
        /// dropped, and a null Tasks list gives an empty one.
        /// </summary>
        public CysaFenAgentRunManifest Clone()
        {
            return new CysaFenAgentRunManifest
            {
                RunId = RunId,
                RequestId = RequestId,
                WorkbookId = WorkbookId,
                Status = Status,
                StatusMessage = StatusMessage,
                ReasoningOwner = ReasoningOwner,
                ClientName = ClientName,
                ModelLabel = ModelLabel,
                CreatedUtc = CreatedUtc,
                LastActivityUtc = LastActivityUtc,
                LeaseExpiresUtc = LeaseExpiresUtc,
                CompletedUtc = CompletedUtc,
                MaxPasses = MaxPasses,
                Tasks = (Tasks ?? new List<CysaFenAgentTaskManifest>())
                    .Where(task => task != null)
                    .Select(task => task.Clone())
                    .ToList()
            };
        }

        /// <summary>
        /// Blank strings are omitted through SetAttribute. Non-null tasks are appended as child
        /// elements in list order, which FromXElement reads back in the same order.
        /// </summary>
        public XElement ToXElement()
        {
            var element = new XElement(CysaFenWorkbookState.Ns + "agentRun");
            SetAttribute(element, "runId", RunId);
            SetAttribute(element, "requestId", RequestId);
            SetAttribute(element, "workbookId", WorkbookId);
            SetAttribute(element, "status", Status);
            SetAttribute(element, "statusMessage", StatusMessage);
            // A blank ReasoningOwner is not written and reloads as "external_agent". For example,
            // setting it to "" and saving gives "external_agent" after load.
            SetAttribute(element, "reasoningOwner", ReasoningOwner);
            SetAttribute(element, "clientName", ClientName);
            SetAttribute(element, "modelLabel", ModelLabel);
            SetAttribute(element, "createdUtc", CreatedUtc);
            SetAttribute(element, "lastActivityUtc", LastActivityUtc);
            SetAttribute(element, "leaseExpiresUtc", LeaseExpiresUtc);
            SetAttribute(element, "completedUtc", CompletedUtc);
            // A MaxPasses of 0 or less is stored as 1.
            element.SetAttributeValue("maxPasses", Math.Max(1, MaxPasses));

            foreach (var task in Tasks ?? Enumerable.Empty<CysaFenAgentTaskManifest>())
            {
                if (task != null)
                {
                    element.Add(task.ToXElement());
                }
            }

            return element;
        }

        /// <summary>
        /// Returns null for a null element. Only agentTask children in the workbook namespace
        /// become tasks, and any that parse to null are skipped.
        /// </summary>
        public static CysaFenAgentRunManifest FromXElement(XElement element)
        {
            if (element == null)
            {
                return null;
            }

            var manifest = new CysaFenAgentRunManifest
            {
                RunId = (string)element.Attribute("runId"),
                RequestId = (string)element.Attribute("requestId"),
                WorkbookId = (string)element.Attribute("workbookId"),
                Status = (string)element.Attribute("status"),
                StatusMessage = (string)element.Attribute("statusMessage"),
                ReasoningOwner = (string)element.Attribute("reasoningOwner") ?? "external_agent",
                ClientName = (string)element.Attribute("clientName"),
                ModelLabel = (string)element.Attribute("modelLabel"),
                CreatedUtc = (string)element.Attribute("createdUtc"),
                LastActivityUtc = (string)element.Attribute("lastActivityUtc"),
                LeaseExpiresUtc = (string)element.Attribute("leaseExpiresUtc"),
                CompletedUtc = (string)element.Attribute("completedUtc"),
                MaxPasses = Math.Max(1, CysaFenWorkbookState.ParseInt(element.Attribute("maxPasses"), 3))
            };

            foreach (XElement taskElement in element.Elements(CysaFenWorkbookState.Ns + "agentTask"))
            {
                var task = CysaFenAgentTaskManifest.FromXElement(taskElement);
                if (task != null)
                {
                    manifest.Tasks.Add(task);
                }
            }

            return manifest;
        }

        /// <summary>
        /// Writes the attribute only for non-blank values, with the same rule as
        /// CysaFenHighlightState.SetAttr.
        /// </summary>
        internal static void SetAttribute(XElement element, string name, string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                element.SetAttributeValue(name, value);
            }
        }
    }
}
