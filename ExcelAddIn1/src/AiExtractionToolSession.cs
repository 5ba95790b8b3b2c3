/*
 * Exposes one document's page text to a tool-calling model through three function tools, and
 * collects the model's per-field extraction results. BuildToolDefinitions supplies the JSON
 * schemas. ExecuteToolAsync routes a tool name and its JSON arguments to the matching core method
 * and wraps the outcome in an envelope, either {ok: true, result} or {ok: false, error}. Each
 * record_extraction call stores a result in a case-insensitive dictionary. BuildDocumentResult
 * reads that dictionary in definition order once the tool calls are done, so it should run last.
 * Page text comes from embedded text when that is non-blank and from OCR data otherwise.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace ExcelAddIn1
{
    internal sealed class AiExtractionToolSession
    {
        /// <summary>
        /// One options instance serves both the payload conversion and the envelope output, so
        /// result properties reach the model camelCased, for example characterCount and sourcePage.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = false
        };

        private readonly DocumentEntry _document;
        /// <summary>
        /// Unique field definitions in first-seen order, which sets the order of fields in the
        /// final document result.
        /// </summary>
        private readonly List<AiExtractionFieldDefinition> _orderedFieldDefinitions;
        /// <summary>
        /// Lookup by trimmed name, ignoring case, used to check the field_name that
        /// record_extraction receives.
        /// </summary>
        private readonly Dictionary<string, AiExtractionFieldDefinition> _fieldDefinitions;
        /// <summary>
        /// Keyed by definition.Name, the same key BuildDocumentResult uses to look results up;
        /// recording a field again replaces its earlier entry.
        /// </summary>
        private readonly Dictionary<string, AiExtractionFieldResult> _fieldResults = new Dictionary<string, AiExtractionFieldResult>(StringComparer.OrdinalIgnoreCase);
        private const int DefaultPagePreviewChars = 220;
        /// <summary>
        /// Page text limit used when max_chars is missing, null or unreadable.
        /// </summary>
        private const int DefaultPageTextChars = 5000;

        public AiExtractionToolSession(DocumentEntry document, IEnumerable<AiExtractionFieldDefinition> fieldDefinitions)
        {
            _document = document ?? throw new ArgumentNullException(nameof(document));
            // Null definitions and blank names are dropped, and duplicates are collapsed by
            // trimmed name ignoring case, keeping the first. For example "Total" followed by "
            // total " leaves only "Total". This grouping is what keeps ToDictionary below from
            // throwing on a duplicate key.
            _orderedFieldDefinitions = (fieldDefinitions ?? Enumerable.Empty<AiExtractionFieldDefinition>())
                .Where(field => field != null && !string.IsNullOrWhiteSpace(field.Name))
                .GroupBy(field => field.Name.Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToList();
            _fieldDefinitions = _orderedFieldDefinitions.ToDictionary(
                field => field.Name.Trim(),
                field => field,
                StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Every property of each schema is listed as required; optional arguments instead accept a
        /// ["type", "null"] union. The model must therefore send every key, using null where it has
        /// no value.
        /// </summary>
        public static JsonArray BuildToolDefinitions()
        {
            var pageTextProperties = new JsonObject
            {
                ["page"] = CreateTypedProperty("integer", "1-based page number from the current document."),
                ["max_chars"] = CreateTypedProperty(NullableType("integer"), "Optional maximum number of characters to return.")
            };

            var recordExtractionProperties = new JsonObject
            {
                ["field_name"] = CreateTypedProperty("string", "One of the requested field names."),
                ["value"] = CreateTypedProperty(NullableType("string"), "Extracted value. Use null when the field is not present."),
                ["evidence_text"] = CreateTypedProperty(NullableType("string"), "Short quote from the document that supports the value."),
                ["source_page"] = CreateTypedProperty(NullableType("integer"), "1-based page number where the evidence was found."),
                ["confidence"] = CreateTypedProperty(NullableType("number"), "Confidence from 0 to 1."),
                ["reason"] = CreateTypedProperty(NullableType("string"), "Brief explanation, especially when the value is ambiguous or missing.")
            };

            return new JsonArray
            {
                CreateFunctionTool(
                    "list_document_pages",
                    "List page numbers, text availability, and short previews for the current document. Use this first.",
                    EmptyObjectParameters()),
                CreateFunctionTool(
                    "get_page_text",
                    "Return OCR or embedded text for one page of the current document.",
                    CreateObjectSchema(pageTextProperties, RequiredPropertyNames(pageTextProperties))),
                CreateFunctionTool(
                    "record_extraction",
                    "Record the extracted result for one requested field. Call this exactly once per field.",
                    CreateObjectSchema(recordExtractionProperties, RequiredPropertyNames(recordExtractionProperties)))
            };
        }

        /// <summary>
        /// Cancellation is rethrown to the caller. Every other exception, including invalid JSON or
        /// a bad argument, becomes an error envelope whose message is returned to the model as
        /// text.
        /// </summary>
        public async Task<string> ExecuteToolAsync(string toolName, string argumentsJson, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                // Arguments are parsed before dispatch, so malformed JSON produces an error even
                // for list_document_pages, which ignores its arguments.
                var arguments = ParseArguments(argumentsJson);
                // Tool names match exactly and case-sensitively; a null name becomes empty and
                // falls through to the unknown-tool error.
                switch (toolName ?? string.Empty)
                {
                    case "list_document_pages":
                        return SerializeSuccess(ListDocumentPagesCore());
                    case "get_page_text":
                        return SerializeSuccess(await GetPageTextCoreAsync(arguments, cancellationToken));
                    case "record_extraction":
                        return SerializeSuccess(RecordExtractionCore(arguments));
                    default:
                        return SerializeError("Unknown tool: " + toolName);
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                return SerializeError(ex.Message);
            }
        }

        /// <summary>
        /// Builds one entry per definition, whether or not the model recorded it, and writes a
        /// count summary when the given summary is blank.
        /// </summary>
        public AiExtractionDocumentResult BuildDocumentResult(string summary)
        {
            var result = new AiExtractionDocumentResult
            {
                DocumentPath = _document.OriginalPath,
                DisplayName = _document.DisplayName,
                Summary = (summary ?? string.Empty).Trim()
            };

            foreach (var field in _orderedFieldDefinitions)
            {
                AiExtractionFieldResult fieldResult;
                if (!_fieldResults.TryGetValue(field.Name, out fieldResult))
                {
                    // Placeholder for a field that was never recorded: it carries the name, type
                    // and source document but no value, evidence or confidence.
                    fieldResult = new AiExtractionFieldResult
                    {
                        FieldName = field.Name,
                        ValueType = field.GetNormalizedValueType(),
                        SourceDocumentPath = _document.OriginalPath,
                        SourceDocumentDisplayName = _document.DisplayName
                    };
                }

                result.Fields.Add(fieldResult);
            }

            if (string.IsNullOrWhiteSpace(result.Summary))
            {
                // Counts results whose HasValue is true. With five fields defined and three
                // recorded with values, the summary reads "Extracted 3 of 5 requested fields."
                var extractedCount = result.Fields.Count(field => field != null && field.HasValue);
                result.Summary = string.Format(CultureInfo.InvariantCulture, "Extracted {0} of {1} requested fields.", extractedCount, result.Fields.Count);
            }

            return result;
        }

        private List<AiExtractionPagePreview> ListDocumentPagesCore()
        {
            var pages = new List<AiExtractionPagePreview>();
            // At least page 1 is listed even when PageCount is zero or negative.
            for (int page = 1; page <= Math.Max(1, _document.PageCount); page++)
            {
                var data = GetPreferredPageData(page);
                var fullText = data?.GetFullText() ?? string.Empty;
                var normalized = fullText.Trim();
                // Length is measured after trimming. A 500-character page yields a 220-character
                // preview, trimmed again, with Truncated true and CharacterCount 500.
                bool truncated = normalized.Length > DefaultPagePreviewChars;
                var preview = normalized;
                if (truncated)
                {
                    preview = normalized.Substring(0, DefaultPagePreviewChars).Trim();
                }

                pages.Add(new AiExtractionPagePreview
                {
                    Page = page,
                    Source = _document.GetEmbeddedTextData(page) != null ? "embedded_text" : "ocr",
                    CharacterCount = normalized.Length,
                    Preview = preview,
                    Truncated = truncated
                });
            }

            return pages;
        }

        /// <summary>
        /// Runs synchronously and returns a completed task, so the caller's await never actually
        /// yields.
        /// </summary>
        private Task<ExcelAgentPageText> GetPageTextCoreAsync(JsonObject arguments, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var page = ReadRequiredInt(arguments, "page");
            var maxChars = ReadOptionalInt(arguments, "max_chars") ?? DefaultPageTextChars;

            // Uses the same lower bound of one page as the listing, so page 1 is accepted when
            // PageCount is zero.
            if (page < 1 || page > Math.Max(1, _document.PageCount))
            {
                throw new InvalidOperationException("Requested page is outside the current document.");
            }

            var data = GetPreferredPageData(page);
            if (data == null)
            {
                throw new InvalidOperationException("No OCR or embedded text is available for the requested page.");
            }

            var fullText = (data.GetFullText() ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(fullText))
            {
                throw new InvalidOperationException("The requested page does not contain readable text.");
            }

            // A max_chars of zero or less means no cap. With the default cap, a 12,000-character
            // page returns its first 5000 characters, and CharacterCount reports the shortened
            // length.
            if (maxChars > 0 && fullText.Length > maxChars)
            {
                fullText = fullText.Substring(0, maxChars);
            }

            return Task.FromResult(new ExcelAgentPageText
            {
                Page = page,
                Source = _document.GetEmbeddedTextData(page) != null ? "embedded_text" : "ocr",
                Text = fullText,
                CharacterCount = fullText.Length
            });
        }

        private AiExtractionFieldResult RecordExtractionCore(JsonObject arguments)
        {
            // The requested name is not trimmed before lookup, but case is ignored, so "total"
            // matches "Total" while " Total" does not.
            var requestedName = ReadRequiredString(arguments, "field_name");
            AiExtractionFieldDefinition definition;
            if (!_fieldDefinitions.TryGetValue(requestedName, out definition))
            {
                throw new InvalidOperationException("Unknown field_name: " + requestedName);
            }

            // FieldName comes from the definition rather than from the request, so stored results
            // keep the defined spelling and casing.
            var result = new AiExtractionFieldResult
            {
                FieldName = definition.Name,
                ValueType = definition.GetNormalizedValueType(),
                Value = ReadOptionalString(arguments, "value"),
                EvidenceText = ReadOptionalString(arguments, "evidence_text"),
                SourcePage = ReadOptionalInt(arguments, "source_page"),
                Reason = ReadOptionalString(arguments, "reason"),
                Confidence = NormalizeConfidence(ReadOptionalDouble(arguments, "confidence")),
                SourceDocumentPath = _document.OriginalPath,
                SourceDocumentDisplayName = _document.DisplayName
            };

            _fieldResults[definition.Name] = result;
            return result;
        }

        /// <summary>
        /// Embedded text wins only when its full text is non-blank. Otherwise the OCR data is
        /// returned, which may be null; callers handle a null result.
        /// </summary>
        private OcrData GetPreferredPageData(int page)
        {
            var embeddedText = _document.GetEmbeddedTextData(page);
            if (embeddedText != null && !string.IsNullOrWhiteSpace(embeddedText.GetFullText()))
            {
                return embeddedText;
            }

            return _document.GetOcrData(page);
        }

        private static JsonObject CreateFunctionTool(string name, string description, JsonObject parameters)
        {
            return new JsonObject
            {
                ["type"] = "function",
                ["name"] = name,
                ["description"] = description,
                ["strict"] = true,
                ["parameters"] = parameters
            };
        }

        private static JsonObject EmptyObjectParameters()
        {
            return CreateObjectSchema(new JsonObject(), new JsonArray());
        }

        /// <summary>
        /// additionalProperties false makes the schema reject keys it does not list.
        /// </summary>
        private static JsonObject CreateObjectSchema(JsonObject properties, JsonArray required)
        {
            return new JsonObject
            {
                ["type"] = "object",
                ["properties"] = properties ?? new JsonObject(),
                ["required"] = required ?? new JsonArray(),
                ["additionalProperties"] = false
            };
        }

        private static JsonObject CreateTypedProperty(string type, string description)
        {
            var schema = new JsonObject
            {
                ["type"] = type ?? "string"
            };

            if (!string.IsNullOrWhiteSpace(description))
            {
                schema["description"] = description;
            }

            return schema;
        }

        /// <summary>
        /// Overload for union types such as ["integer", "null"], built by NullableType.
        /// </summary>
        private static JsonObject CreateTypedProperty(JsonArray types, string description)
        {
            var schema = new JsonObject
            {
                ["type"] = types ?? new JsonArray()
            };

            if (!string.IsNullOrWhiteSpace(description))
            {
                schema["description"] = description;
            }

            return schema;
        }

        private static JsonArray NullableType(string primaryType)
        {
            return StringArray(primaryType, "null");
        }

        /// <summary>
        /// Each non-blank property key becomes required, in the order the properties were added.
        /// </summary>
        private static JsonArray RequiredPropertyNames(JsonObject properties)
        {
            var required = new JsonArray();
            if (properties == null)
            {
                return required;
            }

            foreach (var property in properties)
            {
                if (!string.IsNullOrWhiteSpace(property.Key))
                {
                    required.Add(JsonValue.Create(property.Key));
                }
            }

            return required;
        }

        private static JsonArray StringArray(params string[] values)
        {
            var array = new JsonArray();
            foreach (var value in values ?? Array.Empty<string>())
            {
                array.Add(JsonValue.Create(value));
            }

            return array;
        }

        /// <summary>
        /// Blank input, or JSON that is valid but not an object (an array or a number, say), yields
        /// an empty object. Invalid JSON throws, and ExecuteToolAsync turns that into an error
        /// envelope.
        /// </summary>
        private static JsonObject ParseArguments(string argumentsJson)
        {
            if (string.IsNullOrWhiteSpace(argumentsJson))
            {
                return new JsonObject();
            }

            return (JsonNode.Parse(argumentsJson) as JsonObject) ?? new JsonObject();
        }

        private static string SerializeSuccess(object payload)
        {
            var envelope = new JsonObject
            {
                ["ok"] = true,
                ["result"] = JsonSerializer.SerializeToNode(payload, JsonOptions)
            };

            return envelope.ToJsonString(JsonOptions);
        }

        private static string SerializeError(string message)
        {
            var envelope = new JsonObject
            {
                ["ok"] = false,
                ["error"] = message ?? "Unknown tool error."
            };

            return envelope.ToJsonString(JsonOptions);
        }

        private static string ReadRequiredString(JsonObject arguments, string propertyName)
        {
            var value = ReadOptionalString(arguments, propertyName);
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new InvalidOperationException(propertyName + " is required.");
            }

            return value;
        }

        /// <summary>
        /// A present value that is not a JSON string makes GetValue throw, and the catch turns that
        /// into null. A numeric field_name therefore reaches ReadRequiredString as null and is
        /// reported as required.
        /// </summary>
        private static string ReadOptionalString(JsonObject arguments, string propertyName)
        {
            if (arguments == null || string.IsNullOrWhiteSpace(propertyName))
            {
                return null;
            }

            try
            {
                var node = arguments[propertyName];
                if (node == null)
                {
                    return null;
                }

                return node.GetValue<string>();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A page argument of the wrong type reads as null, so the model sees "page is required"
        /// rather than a type error.
        /// </summary>
        private static int ReadRequiredInt(JsonObject arguments, string propertyName)
        {
            var value = ReadOptionalInt(arguments, propertyName);
            if (value == null)
            {
                throw new InvalidOperationException(propertyName + " is required.");
            }

            return value.Value;
        }

        /// <summary>
        /// A value that GetValue&lt;int&gt; cannot convert is treated as missing, so a bad
        /// max_chars quietly falls back to the default.
        /// </summary>
        private static int? ReadOptionalInt(JsonObject arguments, string propertyName)
        {
            if (arguments == null || string.IsNullOrWhiteSpace(propertyName))
            {
                return null;
            }

            try
            {
                var node = arguments[propertyName];
                if (node == null)
                {
                    return null;
                }

                return node.GetValue<int>();
            }
            catch
            {
                return null;
            }
        }

        private static double? ReadOptionalDouble(JsonObject arguments, string propertyName)
        {
            if (arguments == null || string.IsNullOrWhiteSpace(propertyName))
            {
                return null;
            }

            try
            {
                var node = arguments[propertyName];
                if (node == null)
                {
                    return null;
                }

                return node.GetValue<double>();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Clamps to the range 0 to 1: 1.3 becomes 1, -0.2 becomes 0, and a missing, NaN or
        /// infinite value becomes 0.
        /// </summary>
        private static double NormalizeConfidence(double? confidence)
        {
            if (!confidence.HasValue)
            {
                return 0;
            }

            var value = confidence.Value;
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                return 0;
            }

            return Math.Max(0, Math.Min(1, value));
        }
    }

    /// <summary>
    /// Result item for list_document_pages. It is serialized with camelCase names, so Truncated
    /// reaches the model as truncated.
    /// </summary>
    internal sealed class AiExtractionPagePreview
    {
        public int Page { get; set; }
        public string Source { get; set; }
        public int CharacterCount { get; set; }
        public string Preview { get; set; }
        public bool Truncated { get; set; }
    }
}
