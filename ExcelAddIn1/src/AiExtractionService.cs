/*
 * Runs AI extraction over the selected documents one at a time. For each document it first makes
 * text available, from embedded PDF text and OCR. It then starts a model response with tools and
 * keeps running the requested function calls through a per-document AiExtractionToolSession,
 * sending their outputs back until the model answers without calls. A round limit and a
 * repeated-batch check end that loop early. Afterwards the session builds the document result from
 * the final text, and each field's evidence or value is searched in the document text to attach a
 * page, bounding box and matched text.
 */
using CysaFen.Core;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace ExcelAddIn1
{
    internal sealed class AiExtractionService
    {
        /// <summary>
        /// Counts model turns that asked for function calls within one document, not individual
        /// calls.
        /// </summary>
        private const int MaxToolRounds = 100;
        /// <summary>
        /// An identical batch may occur three times per document; the fourth occurrence throws.
        /// </summary>
        private const int MaxRepeatedToolBatch = 3;

        /// <summary>
        /// All validation happens before any model request. Documents are processed in sequence,
        /// and an exception for one document propagates, so no run result is returned for the
        /// documents already finished.
        /// </summary>
        public async Task<AiExtractionRunResult> RunAsync(
            ImageViewerControl viewer,
            IEnumerable<DocumentEntry> documents,
            IEnumerable<AiExtractionFieldDefinition> fieldDefinitions,
            string additionalInstructions,
            IProgress<string> progress,
            CancellationToken cancellationToken)
        {
            if (viewer == null)
            {
                throw new ArgumentNullException("viewer");
            }

            DocumentManager documentManager = viewer.DocumentManager;
            if (documentManager == null || documentManager.Count == 0)
            {
                throw new InvalidOperationException("Load documents into CysaFen before running AI Extract.");
            }

            // Null entries are dropped and duplicates are removed by DocumentEntry's equality, so
            // the same document is not extracted twice.
            List<DocumentEntry> effectiveDocuments = (documents ?? Enumerable.Empty<DocumentEntry>())
                .Where(document => document != null)
                .Distinct()
                .ToList();
            if (effectiveDocuments.Count == 0)
            {
                throw new InvalidOperationException("Select at least one document before running AI Extract.");
            }

            List<AiExtractionFieldDefinition> fieldList = NormalizeFieldDefinitions(fieldDefinitions);
            if (fieldList.Count == 0)
            {
                throw new InvalidOperationException("Define at least one extraction field before running AI Extract.");
            }

            // Settings are loaded once and reused for every document in the run.
            OpenAiAgentSettings settings = OpenAiAgentSettings.Load();
            if (!settings.IsConfigured)
            {
                throw new InvalidOperationException("AI extraction is not configured. Set CysaFen.AgentProxyUrl for production, or OPENAI_API_KEY/OpenAI.ApiKey for local development.");
            }

            AiExtractionRunResult runResult = new AiExtractionRunResult
            {
                StartedUtc = DateTime.UtcNow,
                AdditionalInstructions = (additionalInstructions ?? string.Empty).Trim()
            };

            // Copies the already-normalized definitions, so the run record holds its own objects,
            // separate from the list passed to each document.
            foreach (AiExtractionFieldDefinition field in fieldList)
            {
                runResult.FieldDefinitions.Add(new AiExtractionFieldDefinition
                {
                    Name = field.Name,
                    Description = field.Description,
                    ValueType = field.ValueType
                });
            }

            foreach (DocumentEntry document in effectiveDocuments)
            {
                // Cancellation is checked between documents; a document already in progress also
                // checks it inside its tool loop.
                cancellationToken.ThrowIfCancellationRequested();
                ReportProgress(progress, "Extracting from " + (document.DisplayName ?? "document") + "...");

                AiExtractionDocumentResult documentResult = await RunForDocumentAsync(
                    documentManager,
                    document,
                    fieldList,
                    runResult.AdditionalInstructions,
                    settings,
                    progress,
                    cancellationToken);

                runResult.Documents.Add(documentResult);
            }

            runResult.CompletedUtc = DateTime.UtcNow;
            return runResult;
        }

        private async Task<AiExtractionDocumentResult> RunForDocumentAsync(
            DocumentManager documentManager,
            DocumentEntry document,
            List<AiExtractionFieldDefinition> fieldDefinitions,
            string additionalInstructions,
            OpenAiAgentSettings settings,
            IProgress<string> progress,
            CancellationToken cancellationToken)
        {
            await EnsureDocumentReadyAsync(documentManager, document, cancellationToken);

            // A new session for each document; it holds what the tools record, and
            // BuildDocumentResult later reads it.
            AiExtractionToolSession toolSession = new AiExtractionToolSession(document, fieldDefinitions);
            // The same tool definitions are sent with the first request and with every
            // continuation.
            JsonArray tools = AiExtractionToolSession.BuildToolDefinitions();

            ReportProgress(progress, "Connecting...");
            OpenAiResponseEnvelope response = await _client.CreateInitialResponseAsync(
                settings,
                BuildSystemInstructions(),
                BuildUserPrompt(document, fieldDefinitions, additionalInstructions),
                tools,
                cancellationToken);

            int round = 0;
            Dictionary<string, int> toolBatchCounts = new Dictionary<string, int>(StringComparer.Ordinal);
            // The loop ends when the model replies without function calls; that reply's OutputText
            // is passed to BuildDocumentResult.
            while (response.FunctionCalls.Count > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                round++;
                if (round > MaxToolRounds)
                {
                    throw new InvalidOperationException("AI Extract stopped because it exceeded the safe tool-round limit. Refine the instructions and try again.");
                }

                // Counts identical batches anywhere in this document's conversation, not just
                // consecutive ones. For example, a fourth list_document_pages call with the same
                // arguments text throws even if other batches came in between.
                string batchKey = BuildToolBatchKey(response.FunctionCalls);
                int priorCount = 0;
                toolBatchCounts.TryGetValue(batchKey, out priorCount);
                priorCount++;
                toolBatchCounts[batchKey] = priorCount;
                if (priorCount > MaxRepeatedToolBatch)
                {
                    throw new InvalidOperationException("AI Extract stopped because it repeated the same actions without making progress. Refine the instructions and try again.");
                }

                // Calls in a batch run one after another in the order returned. Their outputs go
                // back together in one continuation, each tied to its request by call_id.
                JsonArray toolOutputs = new JsonArray();
                foreach (OpenAiFunctionCall call in response.FunctionCalls)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    ReportProgress(progress, "Running " + call.Name + " for " + (document.DisplayName ?? "document") + "...");
                    string toolOutput = await toolSession.ExecuteToolAsync(call.Name, call.ArgumentsJson, cancellationToken);
                    toolOutputs.Add(new JsonObject
                    {
                        ["type"] = "function_call_output",
                        ["call_id"] = call.CallId,
                        ["output"] = toolOutput
                    });
                }

                ReportProgress(progress, "Thinking about " + (document.DisplayName ?? "document") + "...");
                // The continuation refers to the previous response by its id, so only the new tool
                // outputs are sent.
                response = await _client.ContinueWithToolOutputsAsync(
                    settings,
                    response.ResponseId,
                    toolOutputs,
                    tools,
                    cancellationToken);
            }

            AiExtractionDocumentResult result = toolSession.BuildDocumentResult(response.OutputText);
            // Runs after the session result is built, because it fills in location data on the
            // field objects that result contains.
            EnrichEvidenceMatches(document, result);
            return result;
        }

        /// <summary>
        /// Skips null entries and blank names, trims names and descriptions, and normalizes value
        /// types. Duplicate names are compared case-insensitively after trimming, and the first one
        /// wins: given "Total" and " total ", only "Total" is kept.
        /// </summary>
        private static List<AiExtractionFieldDefinition> NormalizeFieldDefinitions(IEnumerable<AiExtractionFieldDefinition> fieldDefinitions)
        {
            List<AiExtractionFieldDefinition> result = new List<AiExtractionFieldDefinition>();
            HashSet<string> seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (AiExtractionFieldDefinition field in fieldDefinitions ?? Enumerable.Empty<AiExtractionFieldDefinition>())
            {
                string name = field == null ? string.Empty : (field.Name ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(name) || !seenNames.Add(name))
                {
                    continue;
                }

                result.Add(new AiExtractionFieldDefinition
                {
                    Name = name,
                    Description = (field.Description ?? string.Empty).Trim(),
                    ValueType = AiExtractionValueTypes.Normalize(field.ValueType)
                });
            }

            return result;
        }

        private static async Task EnsureDocumentReadyAsync(DocumentManager documentManager, DocumentEntry document, CancellationToken cancellationToken)
        {
            if (documentManager == null)
            {
                throw new ArgumentNullException("documentManager");
            }

            if (document == null)
            {
                throw new ArgumentNullException("document");
            }

            cancellationToken.ThrowIfCancellationRequested();

            // A failure while loading embedded PDF text is swallowed, so the OCR step below still
            // runs.
            if (document.IsPdf)
            {
                try
                {
                    ExcelAgentRuntimeBridge.TryEnsureEmbeddedText(documentManager, document);
                }
                catch
                {
                }
            }

            // OCR is loaded only when the document has no page OCR data yet; existing data is
            // reused.
            if (document.PageOcrData.Count == 0)
            {
                await documentManager.EnsureOcrDataLoadedAsync(document, false, false, null, true);
            }
        }

        /// <summary>
        /// The prompt refers to tools by name, so renaming a tool means changing this text as well.
        /// </summary>
        private static string BuildSystemInstructions()
        {
            return "You are CysaFen AI Extract, a careful document extraction assistant inside Excel. " +
                   "You work on one loaded document at a time. Use list_document_pages first to see the available pages and short previews. " +
                   "Use get_page_text for the pages you need. For every requested field, call record_extraction exactly once. " +
                   "When a field is missing, set value to null, keep confidence low, and explain why. " +
                   "Keep evidence_text short and directly quoted from the document text you inspected. " +
                   "Never invent a value that is not supported by the document. " +
                   "After you finish the tool calls, give a concise summary of what you extracted and any uncertainties.";
        }

        /// <summary>
        /// Each field line has the form "- 1. Invoice Total [number]: grand amount due". The
        /// description part is omitted when blank, and the whole prompt is trimmed at the end.
        /// </summary>
        private static string BuildUserPrompt(DocumentEntry document, IList<AiExtractionFieldDefinition> fieldDefinitions, string additionalInstructions)
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("Extract structured values from this document.");
            builder.AppendLine();
            builder.AppendLine("Document:");
            builder.AppendLine("- Name: " + (document.DisplayName ?? string.Empty));
            builder.AppendLine("- Path: " + (document.OriginalPath ?? string.Empty));
            builder.AppendLine("- Pages: " + document.PageCount.ToString(CultureInfo.InvariantCulture));
            builder.AppendLine();
            builder.AppendLine("Fields to extract:");
            for (int index = 0; index < fieldDefinitions.Count; index++)
            {
                AiExtractionFieldDefinition field = fieldDefinitions[index];
                builder.Append("- ");
                builder.Append(index + 1);
                builder.Append(". ");
                builder.Append(field.Name);
                builder.Append(" [");
                builder.Append(field.GetNormalizedValueType());
                builder.Append("]");
                if (!string.IsNullOrWhiteSpace(field.Description))
                {
                    builder.Append(": ");
                    builder.Append(field.Description.Trim());
                }

                builder.AppendLine();
            }

            if (!string.IsNullOrWhiteSpace(additionalInstructions))
            {
                builder.AppendLine();
                builder.AppendLine("Additional instructions:");
                builder.AppendLine(additionalInstructions.Trim());
            }

            return builder.ToString().Trim();
        }

        /// <summary>
        /// Each call becomes its name and raw arguments text, and the parts are sorted ordinally,
        /// so call order inside a batch does not change the key. Arguments that differ only in
        /// whitespace or property order give different keys.
        /// </summary>
        private static string BuildToolBatchKey(IEnumerable<OpenAiFunctionCall> calls)
        {
            return string.Join("\n", (calls ?? Enumerable.Empty<OpenAiFunctionCall>())
                .Select(call => (call.Name ?? string.Empty) + "\n" + (call.ArgumentsJson ?? string.Empty))
                .OrderBy(value => value, StringComparer.Ordinal)
                .ToArray());
        }

        private static void ReportProgress(IProgress<string> progress, string message)
        {
            if (progress != null)
            {
                progress.Report(message);
            }
        }

        /// <summary>
        /// Sets the source document path and name on every non-null field, even when no evidence
        /// match is found.
        /// </summary>
        private static void EnrichEvidenceMatches(DocumentEntry document, AiExtractionDocumentResult documentResult)
        {
            if (document == null || documentResult == null || documentResult.Fields == null)
            {
                return;
            }

            foreach (AiExtractionFieldResult field in documentResult.Fields)
            {
                if (field == null)
                {
                    continue;
                }

                field.SourceDocumentPath = document.OriginalPath;
                field.SourceDocumentDisplayName = document.DisplayName;
                MatchFieldEvidence(document, field);
            }
        }

        /// <summary>
        /// Searches the evidence text first, then the value; a value equal to the evidence
        /// (ignoring case) is not searched twice. Without a match the fields keep what the model
        /// reported. With a match the page, box and matched text are replaced, and the evidence
        /// text is filled only if it was blank.
        /// </summary>
        private static void MatchFieldEvidence(DocumentEntry document, AiExtractionFieldResult field)
        {
            List<string> queries = new List<string>();
            AddQuery(queries, field.EvidenceText);
            AddQuery(queries, field.Value);

            AiExtractionEvidenceCandidate match = FindBestEvidenceCandidate(document, field.SourcePage, queries);
            if (match == null)
            {
                return;
            }

            field.SourcePage = match.Page;
            field.BoundingBox = ExcelAgentBoundingBox.FromRectangle(match.Rectangle);
            field.MatchedText = match.MatchedText;
            if (string.IsNullOrWhiteSpace(field.EvidenceText))
            {
                field.EvidenceText = match.MatchedText;
            }
        }

        private static void AddQuery(List<string> queries, string value)
        {
            string trimmed = (value ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(trimmed))
            {
                return;
            }

            if (!queries.Any(existing => string.Equals(existing, trimmed, StringComparison.OrdinalIgnoreCase)))
            {
                queries.Add(trimmed);
            }
        }

        /// <summary>
        /// The best candidate carries across queries, so a later query wins only with a higher
        /// score or by the tie rules in IsBetterCandidate. Direct hits are limited to the preferred
        /// page when it has any. The early return at 0.985 is reached only by a direct hit whose
        /// matched text equals the query (0.99 or 0.995); a substring hit on the preferred page
        /// reaches 0.95 and still falls through to the loose search.
        /// </summary>
        private static AiExtractionEvidenceCandidate FindBestEvidenceCandidate(
            DocumentEntry document,
            int? preferredPage,
            IEnumerable<string> queries)
        {
            AiExtractionEvidenceCandidate best = null;

            foreach (string rawQuery in queries ?? Enumerable.Empty<string>())
            {
                string query = (rawQuery ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(query))
                {
                    continue;
                }

                List<SearchResult> matches = document.Search(query, false, 0)
                    .Where(match => match != null)
                    .ToList();
                if (preferredPage.HasValue)
                {
                    List<SearchResult> pageMatches = matches
                        .Where(match => match.PageIndex == preferredPage.Value)
                        .ToList();
                    if (pageMatches.Count > 0)
                    {
                        matches = pageMatches;
                    }
                }

                foreach (SearchResult match in matches)
                {
                    AiExtractionEvidenceCandidate candidate = BuildDirectCandidate(query, match, preferredPage);
                    if (IsBetterCandidate(candidate, best))
                    {
                        best = candidate;
                    }
                }

                if (best != null && best.Score >= 0.985)
                {
                    return best;
                }

                foreach (AiExtractionEvidenceCandidate candidate in BuildLooseCandidates(document, query, preferredPage))
                {
                    if (IsBetterCandidate(candidate, best))
                    {
                        best = candidate;
                    }
                }
            }

            return best;
        }

        /// <summary>
        /// Scores 0.99 when the matched text equals the query, 0.94 when the element's full text
        /// contains it, and 0.9 otherwise. A hit on the preferred page adds 0.01, capped at 0.995.
        /// The box covers the matched span when available, else the whole element, and empty boxes
        /// are rejected.
        /// </summary>
        private static AiExtractionEvidenceCandidate BuildDirectCandidate(string query, SearchResult searchResult, int? preferredPage)
        {
            if (searchResult == null || searchResult.TextElement == null || searchResult.TextElement.Bbox == null)
            {
                return null;
            }

            Rectangle rectangle = searchResult.TextElement.GetPartialBoundingBox(searchResult.MatchStartIndex, searchResult.MatchLength)
                ?? ToRectangle(searchResult.TextElement.Bbox);
            if (rectangle.Width <= 0 || rectangle.Height <= 0)
            {
                return null;
            }

            string matchedText = (searchResult.MatchedText ?? searchResult.TextElement.Text ?? string.Empty).Trim();
            string fullText = (searchResult.TextElement.Text ?? string.Empty).Trim();
            double score = 0.9;
            if (string.Equals(matchedText, query, StringComparison.OrdinalIgnoreCase))
            {
                score = 0.99;
            }
            else if (!string.IsNullOrWhiteSpace(fullText) && fullText.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                score = 0.94;
            }

            if (preferredPage.HasValue && preferredPage.Value == searchResult.PageIndex)
            {
                score = Math.Min(0.995, score + 0.01);
            }

            return new AiExtractionEvidenceCandidate
            {
                Page = searchResult.PageIndex,
                Rectangle = rectangle,
                MatchedText = !string.IsNullOrWhiteSpace(matchedText) ? matchedText : fullText,
                Score = score
            };
        }

        /// <summary>
        /// Compares letters and digits only, lowercased. For example, the query "$1,250.00" becomes
        /// "125000" and is found in the element "Total: $1,250.00" ("total125000"). Results are
        /// produced lazily, and since the best loose score is 0.86, below every direct score, a
        /// loose match wins only when no direct match exists.
        /// </summary>
        private static IEnumerable<AiExtractionEvidenceCandidate> BuildLooseCandidates(DocumentEntry document, string query, int? preferredPage)
        {
            string normalizedQuery = NormalizeLooseMatch(query);
            if (string.IsNullOrWhiteSpace(normalizedQuery))
            {
                yield break;
            }

            foreach (int page in EnumerateCandidatePages(document, preferredPage))
            {
                OcrData data = GetPreferredPageData(document, page);
                if (data == null || data.TextElements == null)
                {
                    continue;
                }

                foreach (TextElement element in data.TextElements)
                {
                    if (element == null || element.Bbox == null || string.IsNullOrWhiteSpace(element.Text))
                    {
                        continue;
                    }

                    string normalizedElement = NormalizeLooseMatch(element.Text);
                    if (string.IsNullOrWhiteSpace(normalizedElement) || !normalizedElement.Contains(normalizedQuery))
                    {
                        continue;
                    }

                    int matchStart;
                    int matchLength;
                    string matchedTextPart;
                    Rectangle rectangle = ToRectangle(element.Bbox);
                    // When no span can be located inside the element, the whole element's box and
                    // text are used.
                    if (element.TryGetLooseMatchSpan(query, out matchStart, out matchLength, out matchedTextPart))
                    {
                        rectangle = element.GetPartialBoundingBox(matchStart, matchLength) ?? rectangle;
                    }
                    else
                    {
                        matchedTextPart = element.Text;
                    }

                    // 0.84 when the whole element normalizes to exactly the query, 0.74 when the
                    // query is only part of it.
                    double score = string.Equals(normalizedElement, normalizedQuery, StringComparison.Ordinal) ? 0.84 : 0.74;
                    if (preferredPage.HasValue && preferredPage.Value == page)
                    {
                        score += 0.02;
                    }

                    yield return new AiExtractionEvidenceCandidate
                    {
                        Page = page,
                        Rectangle = rectangle,
                        MatchedText = matchedTextPart,
                        Score = score
                    };
                }
            }
        }

        /// <summary>
        /// Yields the preferred page first when it lies within 1 to the page count, then the
        /// remaining pages in ascending order. A document reporting zero pages still yields page 1.
        /// </summary>
        private static IEnumerable<int> EnumerateCandidatePages(DocumentEntry document, int? preferredPage)
        {
            if (document == null)
            {
                yield break;
            }

            if (preferredPage.HasValue && preferredPage.Value >= 1 && preferredPage.Value <= Math.Max(1, document.PageCount))
            {
                yield return preferredPage.Value;
            }

            for (int page = 1; page <= Math.Max(1, document.PageCount); page++)
            {
                if (preferredPage.HasValue && page == preferredPage.Value)
                {
                    continue;
                }

                yield return page;
            }
        }

        /// <summary>
        /// A higher score wins. Scores within 0.0001 count as a tie, decided first by the lower
        /// page, then by the smaller box area. For example, two 0.74 matches on page 2 keep the one
        /// with the smaller rectangle.
        /// </summary>
        private static bool IsBetterCandidate(AiExtractionEvidenceCandidate candidate, AiExtractionEvidenceCandidate currentBest)
        {
            if (candidate == null)
            {
                return false;
            }

            if (currentBest == null)
            {
                return true;
            }

            if (candidate.Score > currentBest.Score)
            {
                return true;
            }

            if (Math.Abs(candidate.Score - currentBest.Score) < 0.0001)
            {
                if (candidate.Page < currentBest.Page)
                {
                    return true;
                }

                if (candidate.Page == currentBest.Page
                    && (candidate.Rectangle.Width * candidate.Rectangle.Height) < (currentBest.Rectangle.Width * currentBest.Rectangle.Height))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Embedded text is used when its full text is non-blank; otherwise the page's OCR data is
        /// used.
        /// </summary>
        private static OcrData GetPreferredPageData(DocumentEntry document, int page)
        {
            if (document == null)
            {
                return null;
            }

            OcrData embedded = document.GetEmbeddedTextData(page);
            if (embedded != null && !string.IsNullOrWhiteSpace(embedded.GetFullText()))
            {
                return embedded;
            }

            return document.GetOcrData(page);
        }

        /// <summary>
        /// Coordinates are truncated to integers and the width and height are at least 1. A null
        /// box gives Rectangle.Empty.
        /// </summary>
        private static Rectangle ToRectangle(BoundingBox boundingBox)
        {
            if (boundingBox == null)
            {
                return Rectangle.Empty;
            }

            var (left, right, top, bottom) = boundingBox.GetBounds();
            return new Rectangle(
                (int)left,
                (int)top,
                Math.Max(1, (int)(right - left)),
                Math.Max(1, (int)(bottom - top)));
        }

        /// <summary>
        /// Drops every character that is not a letter or digit, so spacing and punctuation
        /// differences do not block a loose match.
        /// </summary>
        private static string NormalizeLooseMatch(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            StringBuilder builder = new StringBuilder(value.Length);
            foreach (char character in value)
            {
                if (char.IsLetterOrDigit(character))
                {
                    builder.Append(char.ToLowerInvariant(character));
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// One client per service instance, shared by all documents in a run.
        /// </summary>
        private readonly OpenAiResponsesClient _client = new OpenAiResponsesClient();

        /// <summary>
        /// A possible location for a field's evidence; Score orders candidates in
        /// IsBetterCandidate.
        /// </summary>
        private sealed class AiExtractionEvidenceCandidate
        {
            public int Page { get; set; }
            public Rectangle Rectangle { get; set; }
            public string MatchedText { get; set; }
            public double Score { get; set; }
        }
    }
}
