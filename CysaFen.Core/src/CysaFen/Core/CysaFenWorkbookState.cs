using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace CysaFen.Core
{
    /// <summary>
    /// Wraps the CysaFen-Core v2 workbook-state XML. The state document is
    /// the ledger that travels with a workbook; it records source documents
    /// and highlights (snips).
    /// </summary>
    public sealed class CysaFenWorkbookState
    {
        /// <summary>The current schema version.</summary>
        public const string SchemaVersion = "2.0";

        /// <summary>The XML namespace for all CysaFen-Core v2 elements.</summary>
        public const string XmlNamespace = "urn:cysafen:workbook-state:v2";
        /// <summary>
        /// Instances come only from Parse or CreateEmpty. Parse validates immediately; CreateEmpty
        /// builds a root that passes Validate.
        /// </summary>
        private CysaFenWorkbookState(XDocument document)
        {
            Document = document ?? throw new ArgumentNullException(nameof(document));
        }

        /// <summary>The underlying XDocument; mutations follow with ToXml().</summary>
        public XDocument Document { get; }

        /// <summary>The schemaVersion attribute on the root, if present.</summary>
        public string? SchemaVersionValue => Document.Root?.Attribute("schemaVersion")?.Value;

        /// <summary>Parses raw XML and runs structural validation; throws on bad input.</summary>
        public static CysaFenWorkbookState Parse(string xml)
        {
            if (string.IsNullOrWhiteSpace(xml))
            {
                throw new FormatException("CysaFen workbook state XML is empty.");
            }

            XDocument document;
            try
            {
                // PreserveWhitespace keeps whitespace text nodes. Because of this, the fingerprint
                // and the serialized output reflect the input's formatting.
                document = XDocument.Parse(xml, LoadOptions.PreserveWhitespace);
            }
            catch (Exception exception) when (exception is XmlException or ArgumentException)
            {
                throw new FormatException("CysaFen workbook state XML is not well formed.", exception);
            }

            var state = new CysaFenWorkbookState(document);
            state.Validate();
            return state;
        }

        /// <summary>Creates a fresh, empty cysaFenWorkbook in the v2 namespace.</summary>
        public static CysaFenWorkbookState CreateEmpty()
        {
            // Both timestamps come from the same value, so a freshly created ledger has createdUtc
            // equal to updatedUtc.
            string timestamp = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
            var root = new XElement(
                XName.Get("cysaFenWorkbook", XmlNamespace),
                new XAttribute("schemaVersion", SchemaVersion),
                new XAttribute("createdUtc", timestamp),
                new XAttribute("updatedUtc", timestamp),
                new XAttribute("currentDocumentIndex", "0"),
                new XAttribute("currentPage", "1"),
                new XElement(XName.Get("documents", XmlNamespace)));

            return new CysaFenWorkbookState(new XDocument(root));
        }

        /// <summary>
        /// Serializes the document. By default bumps updatedUtc so external
        /// observers can detect that the ledger changed.
        /// </summary>
        public string ToXml(bool bumpUpdatedUtc = true)
        {
            // This throws before any timestamp is written if the document has lost its root.
            XElement root = Document.Root ?? throw new FormatException("CysaFen workbook state has no root element.");
            if (bumpUpdatedUtc)
            {
                root.SetAttributeValue("updatedUtc", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
            }

            // createdUtc is restored only when it is absent or blank. An existing value is never
            // overwritten.
            if (string.IsNullOrWhiteSpace((string?)root.Attribute("createdUtc")))
            {
                root.SetAttributeValue("createdUtc", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
            }

            // Validation runs after the timestamps are set, so a ledger that fails validation
            // throws here instead of being serialized. The timestamp changes stay on Document
            // either way.
            Validate();
            return Document.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// SHA-256 hex fingerprint of the ledger, ignoring volatile timestamps
        /// so two logically-identical ledgers hash the same.
        /// </summary>
        public string ComputeContentFingerprint()
        {
            // The copy keeps the live Document's timestamps untouched. Removing createdUtc and
            // updatedUtc by setting them to null makes ledgers that differ only in those two
            // attributes hash the same.
            var clone = new XDocument(Document);
            XElement? root = clone.Root;
            root?.SetAttributeValue("createdUtc", null);
            root?.SetAttributeValue("updatedUtc", null);

            byte[] bytes = Encoding.UTF8.GetBytes(clone.ToString(SaveOptions.DisableFormatting));
            using SHA256 sha = SHA256.Create();
            // The 32-byte hash becomes 64 lowercase hex characters, two per byte.
            return string.Concat(sha.ComputeHash(bytes).Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Validates root shape, schema version, and that every highlight has
        /// a unique snipId with positive page geometry. Throws FormatException
        /// on failure with an aggregated diagnostic message.
        /// </summary>
        public void Validate()
        {
            // Errors are collected rather than thrown one at a time, so a single FormatException
            // lists every problem found.
            var errors = new List<string>();
            XElement? root = Document.Root;

            if (root == null)
            {
                errors.Add("Missing cysaFenWorkbook root element.");
            }
            else
            {
                if (root.Name.LocalName != "cysaFenWorkbook" || root.Name.NamespaceName != XmlNamespace)
                {
                    errors.Add("Root element must be cysaFenWorkbook in the CysaFen v2 namespace.");
                }

                // The version must match "2.0" exactly under ordinal comparison. "2" or "2.00" is
                // rejected.
                if (!string.Equals((string?)root.Attribute("schemaVersion"), SchemaVersion, StringComparison.Ordinal))
                {
                    errors.Add("Unsupported CysaFen workbook-state schemaVersion.");
                }

                // snipIds are compared case-insensitively, so "A1" and "a1" count as duplicates.
                var snipIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Highlights are matched by local name at any depth, whatever their namespace.
                foreach (XElement highlight in root.Descendants().Where(e => e.Name.LocalName == "highlight"))
                {
                    string? snipId = (string?)highlight.Attribute("snipId");
                    if (string.IsNullOrWhiteSpace(snipId))
                    {
                        errors.Add("Highlight is missing snipId.");
                    }
                    else if (!snipIds.Add(snipId))
                    {
                        errors.Add("Duplicate snipId: " + snipId + ".");
                    }

                    // page, width and height must each parse as integers of at least 1. Missing,
                    // zero, negative, decimal or overflowing values all fail.
                    if (!TryReadPositiveInt(highlight, "page")
                        || !TryReadPositiveInt(highlight, "width")
                        || !TryReadPositiveInt(highlight, "height"))
                    {
                        errors.Add("Highlight " + (snipId ?? "<unknown>") + " has invalid geometry.");
                    }
                }
            }

            if (errors.Count > 0)
            {
                throw new FormatException(string.Join(" ", errors));
            }
        }

        private static bool TryReadPositiveInt(XElement element, string attributeName)
        {
            return int.TryParse((string?)element.Attribute(attributeName), NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed)
                && parsed > 0;
        }
    }
}
