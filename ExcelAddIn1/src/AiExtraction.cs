/*
 * Holds the data for an AI extraction run. The user supplies field definitions, each document
 * yields a list of field results with evidence and a location, and a run object collects the
 * definitions and the per-document results. Value types are limited to four lowercase names, and
 * any other type string falls back to "text".
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ExcelAddIn1
{
    public static class AiExtractionValueTypes
    {
        public const string Text = "text";
        public const string Number = "number";
        public const string Date = "date";
        public const string Boolean = "boolean";

        /// <summary>
        /// Normalize checks input against this list, so adding a type here makes it acceptable
        /// everywhere types are normalized.
        /// </summary>
        public static readonly string[] All = new[] { Text, Number, Date, Boolean };

        /// <summary>
        /// Trims and lowercases before checking. For example " Number " becomes "number", while
        /// null, "" or "currency" all become "text".
        /// </summary>
        public static string Normalize(string value)
        {
            string normalized = (value ?? string.Empty).Trim().ToLowerInvariant();
            return All.Contains(normalized, StringComparer.OrdinalIgnoreCase) ? normalized : Text;
        }
    }

    public sealed class AiExtractionFieldDefinition
    {
        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Stored as given; GetNormalizedValueType maps it to one of the four known types on each
        /// call.
        /// </summary>
        public string ValueType { get; set; }

        public string GetNormalizedValueType()
        {
            return AiExtractionValueTypes.Normalize(ValueType);
        }
    }

    public sealed class AiExtractionFieldResult
    {
        public string FieldName { get; set; }
        public string ValueType { get; set; }
        public string Value { get; set; }
        public string EvidenceText { get; set; }
        public string MatchedText { get; set; }
        public string Reason { get; set; }
        public double Confidence { get; set; }
        /// <summary>
        /// Null when no page is known; the service overwrites it with the page of the best evidence
        /// match it finds.
        /// </summary>
        public int? SourcePage { get; set; }
        public string SourceDocumentPath { get; set; }
        public string SourceDocumentDisplayName { get; set; }
        public ExcelAgentBoundingBox BoundingBox { get; set; }
        /// <summary>
        /// A whitespace-only Value counts as no value.
        /// </summary>
        public bool HasValue
        {
            get
            {
                return !string.IsNullOrWhiteSpace(Value);
            }
        }
    }

    public sealed class AiExtractionDocumentResult
    {
        public AiExtractionDocumentResult()
        {
            Fields = new List<AiExtractionFieldResult>();
        }

        public string DocumentPath { get; set; }
        public string DisplayName { get; set; }
        public string Summary { get; set; }
        /// <summary>
        /// Created in the constructor and only settable privately, so it is never null through this
        /// class.
        /// </summary>
        public List<AiExtractionFieldResult> Fields { get; private set; }

        /// <summary>
        /// Trims the requested name but not the stored names, and treats null stored names as
        /// empty. It returns the first case-insensitive match, or null for a blank request.
        /// </summary>
        public AiExtractionFieldResult FindField(string fieldName)
        {
            if (string.IsNullOrWhiteSpace(fieldName))
            {
                return null;
            }

            return Fields.FirstOrDefault(field =>
                string.Equals(field.FieldName ?? string.Empty, fieldName.Trim(), StringComparison.OrdinalIgnoreCase));
        }
    }

    public sealed class AiExtractionRunResult
    {
        public AiExtractionRunResult()
        {
            FieldDefinitions = new List<AiExtractionFieldDefinition>();
            Documents = new List<AiExtractionDocumentResult>();
        }

        public DateTime StartedUtc { get; set; }
        public DateTime CompletedUtc { get; set; }
        public string AdditionalInstructions { get; set; }
        public List<AiExtractionFieldDefinition> FieldDefinitions { get; private set; }
        public List<AiExtractionDocumentResult> Documents { get; private set; }
    }
}
