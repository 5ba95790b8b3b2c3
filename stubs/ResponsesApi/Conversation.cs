// Part of the stand-in for the OpenAI Responses API: one conversation's state (instructions, user
// input, tools offered, calls made and their outputs) and the plain steps computed from it, in place
// of a language model. Steps: call the read tools offered, then the text tools for each page or
// document listed, then (where snips are offered) find_candidate_matches for each value found, then
// the record/propose tools, then a short summary message.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ResponsesApi
{
    internal sealed class Conversation
    {
        private static readonly string[] ReadTools = { "read_selected_range", "list_loaded_documents", "list_document_pages" };
        private static readonly string[] DocumentHeaders = { "document", "file", "filename", "pdf", "dokument", "datei", "bestand" };

        /// <summary>Leaves quotes and non-ASCII text readable in the JSON written.</summary>
        internal static readonly JsonSerializerOptions JsonText = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        private readonly string _instructions;
        private string _input = string.Empty;
        private Dictionary<string, JsonObject> _tools = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
        private List<ToolCall> _calls = new List<ToolCall>();
        private bool _proposed;
        private Func<string> _nextCallId;

        public Conversation(string instructions)
        {
            _instructions = instructions ?? string.Empty;
        }

        /// <summary>The summary of the final answer; null while tools are still being called.</summary>
        public string FinalText { get; private set; }

        public Conversation Copy()
        {
            return new Conversation(_instructions)
            {
                _input = _input,
                _tools = _tools,
                _calls = _calls.Select(call => call.Copy()).ToList(),
                _proposed = _proposed
            };
        }

        /// <summary>Takes the input and tools of one request; returns an error message or null.</summary>
        public string TakeRequest(JsonNode input, JsonArray tools, Func<string> nextCallId)
        {
            _nextCallId = nextCallId;
            if (tools != null)
            {
                _tools = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
                foreach (JsonObject tool in tools.OfType<JsonObject>().Where(tool => Str(tool["type"]) == "function" && !string.IsNullOrEmpty(Str(tool["name"]))))
                {
                    _tools[Str(tool["name"])] = tool["parameters"] as JsonObject ?? new JsonObject();
                }
            }

            if (input is JsonArray items)
            {
                foreach (JsonNode item in items)
                {
                    JsonObject obj = item as JsonObject;
                    if (obj == null)
                    {
                        return "Invalid input item: expected an object.";
                    }

                    if (Str(obj["type"]) == "function_call_output")
                    {
                        ToolCall call = _calls.FirstOrDefault(c => c.CallId == Str(obj["call_id"]) && !c.Answered);
                        if (call == null)
                        {
                            return "No open function call found with call_id '" + Str(obj["call_id"]) + "'.";
                        }

                        call.TakeOutput(Str(obj["output"]) ?? string.Empty);
                    }
                    else if (obj["role"] != null)
                    {
                        _input += TextOf(obj["content"]) + "\n";
                    }
                }
            }
            else if (input is JsonValue && input.GetValueKind() == JsonValueKind.String)
            {
                _input += input.GetValue<string>() + "\n";
            }
            else if (input != null || _calls.Count == 0)
            {
                return "Invalid 'input': expected a string or an array of input items.";
            }

            ToolCall open = _calls.FirstOrDefault(c => !c.Answered);
            return open == null ? null : "No tool output found for function call " + open.CallId + ".";
        }

        /// <summary>The output items of the next response: function calls, or one message.</summary>
        public JsonArray NextOutput()
        {
            List<ToolCall> batch = Fresh(ReadTools.Where(_tools.ContainsKey).Select(name => NewCall(name, null)));
            if (batch.Count == 0)
            {
                batch = Fresh(TextCalls());
            }

            if (batch.Count == 0 && !_proposed)
            {
                List<Target> targets = Targets();
                if (_tools.ContainsKey("propose_snip"))
                {
                    batch = Fresh(targets.Where(t => t.Found != null && t.Cell != null).Select(t => NewCall("find_candidate_matches", new Dictionary<string, JsonNode>
                    {
                        ["queries"] = new JsonArray(t.Found.Value),
                        ["document_path"] = t.Found.Doc,
                        ["worksheet_name"] = t.Worksheet,
                        ["cell_address"] = t.Cell
                    })));
                }

                if (batch.Count == 0)
                {
                    _proposed = true;
                    batch = Fresh(Proposals(targets));
                }
            }

            var output = new JsonArray();
            foreach (ToolCall call in batch)
            {
                call.CallId = _nextCallId();
                _calls.Add(call);
                output.Add(new JsonObject
                {
                    ["type"] = "function_call",
                    ["id"] = "fc_" + call.CallId,
                    ["call_id"] = call.CallId,
                    ["name"] = call.Name,
                    ["arguments"] = call.ArgumentsJson,
                    ["status"] = "completed"
                });
            }

            if (batch.Count == 0)
            {
                FinalText = Summary();
                output.Add(new JsonObject
                {
                    ["type"] = "message",
                    ["id"] = "msg_" + Guid.NewGuid().ToString("N"),
                    ["status"] = "completed",
                    ["role"] = "assistant",
                    ["content"] = new JsonArray(new JsonObject { ["type"] = "output_text", ["text"] = FinalText, ["annotations"] = new JsonArray() })
                });
            }

            return output;
        }

        private IEnumerable<ToolCall> TextCalls()
        {
            foreach (JsonObject page in Results("list_document_pages").OfType<JsonArray>().SelectMany(a => a.OfType<JsonObject>()))
            {
                yield return NewCall("get_page_text", new Dictionary<string, JsonNode> { ["page"] = page["page"]?.DeepClone() });
            }

            foreach (JsonObject document in Results("list_loaded_documents").OfType<JsonArray>().SelectMany(a => a.OfType<JsonObject>()))
            {
                yield return NewCall("get_document_text", new Dictionary<string, JsonNode> { ["document_path"] = Str(document["documentPath"]) ?? Str(document["displayName"]) });
            }
        }

        private IEnumerable<ToolCall> Proposals(List<Target> targets)
        {
            foreach (Target t in targets.Where(t => t.Cell == null))
            {
                yield return NewCall("record_extraction", new Dictionary<string, JsonNode>
                {
                    ["field_name"] = t.Label,
                    ["value"] = t.Found?.Value,
                    ["evidence_text"] = t.Found?.Quote,
                    ["source_page"] = t.Found?.Page,
                    ["confidence"] = t.Found == null ? 0m : 0.9m,
                    ["reason"] = Reason(t)
                });
            }

            foreach (Target t in targets.Where(t => t.Cell != null && (t.HeaderLabel || t.Found != null)))
            {
                bool write = t.HeaderLabel || string.IsNullOrWhiteSpace(t.Current);
                if (write)
                {
                    yield return NewCall("propose_excel_write", new Dictionary<string, JsonNode>
                    {
                        ["worksheet_name"] = t.Worksheet,
                        ["cell_address"] = t.Cell,
                        ["value"] = t.HeaderLabel ? t.Label : t.Found.Value,
                        ["reason"] = t.HeaderLabel ? "Field label." : Reason(t),
                        ["source_document_path"] = t.Found?.Doc,
                        ["source_page"] = t.Found?.Page,
                        ["confidence"] = 0.9m,
                        ["disposition"] = "filled",
                        ["evidence_coverage"] = t.HeaderLabel ? "none" : "direct"
                    });
                }

                JsonObject match = t.HeaderLabel ? null : Candidate(t.Found);
                if (match != null && match["bbox"] is JsonObject box)
                {
                    yield return NewCall("propose_snip", new Dictionary<string, JsonNode>
                    {
                        ["document_path"] = Str(match["documentPath"]) ?? t.Found.Doc,
                        ["page"] = match["page"]?.DeepClone(),
                        ["bbox"] = new JsonObject { ["x"] = box["x"]?.DeepClone(), ["y"] = box["y"]?.DeepClone(), ["width"] = box["width"]?.DeepClone(), ["height"] = box["height"]?.DeepClone() },
                        ["worksheet_name"] = t.Worksheet,
                        ["cell_address"] = t.Cell,
                        ["reason"] = Reason(t),
                        ["matched_text"] = Str(match["matchedText"]) ?? t.Found.Value,
                        ["snip_type"] = write ? "text" : (SameValue(t.Current, t.Found.Value) ? "tick" : "error"),
                        ["confidence"] = 0.9m
                    });
                }
            }

            foreach (IGrouping<int, Target> row in targets.Where(t => t.Row > 0).GroupBy(t => t.Row))
            {
                List<Target> compared = row.Where(t => t.Found != null && !string.IsNullOrWhiteSpace(t.Current)).ToList();
                Target differing = compared.FirstOrDefault(t => !SameValue(t.Current, t.Found.Value));
                string hint = row.First().DocHint;
                string outcome = differing != null ? "mismatch"
                    : row.Any(t => t.Found != null) ? "supported"
                    : !string.IsNullOrWhiteSpace(hint) && !Texts().Any(p => SameDocument(p, hint)) ? "missing_document"
                    : "ambiguous";
                Target numeric = compared.OrderBy(t => SameValue(t.Current, t.Found.Value)).FirstOrDefault(t => Amount(t.Current) != null && Amount(t.Found.Value) != null);
                yield return NewCall("propose_row_outcome", new Dictionary<string, JsonNode>
                {
                    ["sheet_row_number"] = row.Key,
                    ["outcome"] = outcome,
                    ["message"] = !row.Any(t => t.Found != null) ? "No labelled value on this row was found in the documents." : string.Join("; ", row.Where(t => t.Found != null).Select(t =>
                        string.IsNullOrWhiteSpace(t.Current) ? t.Label + " = " + t.Found.Value
                        : t.Label + (SameValue(t.Current, t.Found.Value) ? " agrees (" + t.Found.Value + ")" : " differs: document " + t.Found.Value + ", sheet " + t.Current))) + ".",
                    ["candidate_document"] = row.Select(t => t.Found?.Doc).FirstOrDefault(doc => doc != null),
                    ["difference"] = numeric == null ? null : (decimal?)Math.Round(Amount(numeric.Found.Value).Value - Amount(numeric.Current).Value, 4),
                    ["confidence"] = row.Any(t => t.Found != null) ? 0.9m : 0.3m
                });
            }
        }

        private string Summary()
        {
            List<PageText> texts = Texts();
            List<Target> targets = Targets().Where(t => !t.HeaderLabel).ToList();
            var builder = new StringBuilder();
            if (texts.Count == 0)
            {
                builder.Append("No document text could be read, so no value was taken from the documents.");
            }
            else if (_tools.ContainsKey("record_extraction"))
            {
                builder.AppendFormat(CultureInfo.InvariantCulture, "Extracted {0} of {1} fields from {2} page(s)", targets.Count(t => t.Found != null), targets.Count, texts.Count);
            }
            else
            {
                builder.AppendFormat(CultureInfo.InvariantCulture, "Prepared {0} cell write(s), {1} snip(s) and {2} row outcome(s) from {3} document(s)",
                    Count("propose_excel_write"), Count("propose_snip"), Count("propose_row_outcome"), texts.Select(p => p.Doc).Distinct().Count());
            }

            if (texts.Count > 0)
            {
                builder.Append(targets.Any(t => t.Found != null) ? ": " : string.Empty);
                builder.Append(string.Join("; ", targets.Where(t => t.Found != null).Select(t => (t.Cell ?? t.Label) + " = " + t.Found.Value + " (page " + t.Found.Page + ")")));
                List<string> missing = targets.Where(t => t.Found == null && (t.Cell == null || string.IsNullOrWhiteSpace(t.Current))).Select(t => t.Cell ?? t.Label).ToList();
                builder.Append(missing.Count == 0 ? string.Empty : ". Not found: " + string.Join(", ", missing));
                builder.Append(".");
            }

            List<string> errors = _calls.Where(c => c.Error != null).Select(c => c.Name + ": " + c.Error.TrimEnd('.')).Distinct().ToList();
            if (errors.Count > 0)
            {
                builder.Append(" Tool errors: " + string.Join("; ", errors) + ".");
            }

            return builder.ToString();
        }

        /// <summary>The fields or cells asked for, each with the value found after its label.</summary>
        private List<Target> Targets()
        {
            var targets = new List<Target>();
            if (_tools.ContainsKey("record_extraction"))
            {
                targets.AddRange(FieldNames().Select(name => new Target { Label = name }));
            }

            JsonObject selection = Results("read_selected_range").OfType<JsonObject>().FirstOrDefault();
            string sheet = Str(selection?["worksheetName"]);
            List<JsonObject> rows = (selection?["rows"] as JsonArray)?.OfType<JsonObject>().ToList() ?? new List<JsonObject>();
            List<JsonObject> slots = (selection?["suggestedOutputSlots"] as JsonArray)?.OfType<JsonObject>().ToList() ?? new List<JsonObject>();
            // Blank header cells ("Column N") get labels chosen from the text, written to the header row.
            List<string> unnamed = rows.Take(1).SelectMany(Cells).Select(c => Str(c["header"])).Where(IsUnnamed).ToList();
            List<string> chosen = unnamed.Count == 0 ? new List<string>() : ChooseLabels().Take(unnamed.Count).ToList();
            for (int i = 0; i < chosen.Count; i++)
            {
                string address = Str(Cells(rows[0]).First(c => Str(c["header"]) == unnamed[i])["address"]) ?? string.Empty;
                targets.Add(new Target { Label = chosen[i], Worksheet = sheet, HeaderLabel = true,
                    Cell = Regex.Replace(address, @"\d+$", string.Empty) + ((Int(rows[0]["sheetRowNumber"]) ?? 2) - 1).ToString(CultureInfo.InvariantCulture) });
            }

            foreach (JsonObject row in rows)
            {
                JsonObject documentCell = Cells(row).FirstOrDefault(c => DocumentHeaders.Contains((Str(c["header"]) ?? string.Empty).Trim(), StringComparer.OrdinalIgnoreCase));
                foreach (JsonObject cell in Cells(row).Where(c => c != documentCell))
                {
                    int index = unnamed.IndexOf(Str(cell["header"]));
                    string label = !IsUnnamed(Str(cell["header"])) ? Str(cell["header"]) : index >= 0 && index < chosen.Count ? chosen[index] : null;
                    if (label != null)
                    {
                        targets.Add(new Target { Label = label, Worksheet = sheet, Cell = Str(cell["address"]), Row = Int(row["sheetRowNumber"]) ?? 0, Current = Str(cell["value"]), DocHint = Str(documentCell?["value"]) });
                    }
                }
            }

            if (rows.Count == 0 && slots.Any(s => !string.IsNullOrWhiteSpace(Str(s["existingHeader"]))))
            {
                targets.AddRange(slots.Where(s => !string.IsNullOrWhiteSpace(Str(s["existingHeader"]))).Select(s => new Target
                {
                    Label = Str(s["existingHeader"]), Worksheet = sheet, Cell = Str(s["valueCellAddress"]), Current = Str(s["currentValue"])
                }));
            }
            else if (rows.Count == 0)
            {
                // A single anchor cell: labels chosen from the text become a header row.
                List<string> labels = ChooseLabels().Take(slots.Count).ToList();
                for (int i = 0; i < labels.Count; i++)
                {
                    targets.Add(new Target { Label = labels[i], Worksheet = sheet, Cell = Str(slots[i]["headerCellAddress"]), HeaderLabel = true });
                    targets.Add(new Target { Label = labels[i], Worksheet = sheet, Cell = Str(slots[i]["valueCellAddress"]) });
                }
            }

            List<string> allLabels = targets.Select(t => t.Label).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            foreach (Target t in targets.Where(t => !t.HeaderLabel))
            {
                t.Found = Find(t.Label, t.DocHint, allLabels);
            }

            return targets;
        }

        /// <summary>Field names listed under the prompt's "Fields ...:" line, e.g. "- 1. Invoice number [text]: ...".</summary>
        private IEnumerable<string> FieldNames()
        {
            bool inFields = false;
            foreach (string line in _input.Split('\n').Select(l => l.Trim()))
            {
                if (!inFields)
                {
                    inFields = line.EndsWith(":", StringComparison.Ordinal) && line.IndexOf("field", StringComparison.OrdinalIgnoreCase) >= 0;
                    continue;
                }

                Match match = Regex.Match(line, @"^[-*]\s*(?:\d+[.)]\s*)?(?<n>.+?)\s*(?:\[[^\]]*\])?\s*(?::\s.*)?$");
                if (!match.Success)
                {
                    yield break;
                }

                yield return match.Groups["n"].Value;
            }
        }

        /// <summary>
        /// Labels ("Word Word:") in the gathered text: those whose last one to three words the prompt
        /// names, or, when it names none, each from its last capitalised word ("ACME Corp Invoice number:" gives "Invoice number").
        /// </summary>
        private List<string> ChooseLabels()
        {
            List<string[]> found = Texts().SelectMany(p => Regex.Matches(p.Text, @"((?:[\p{L}\p{N}]+ ){0,2}[\p{L}][\p{L}\p{N}]*)\s*:").Cast<Match>())
                .Select(m => m.Groups[1].Value.Split(' ')).ToList();
            List<string> named = found.Select(words => Enumerable.Range(0, words.Length).Select(skip => string.Join(" ", words.Skip(skip)))
                    .FirstOrDefault(label => Regex.IsMatch(_input, @"(?<![\p{L}\p{N}])" + Regex.Escape(label) + @"(?![\p{L}\p{N}])", RegexOptions.IgnoreCase)))
                .Where(label => label != null).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            return named.Count > 0 ? named : found.Select(words => string.Join(" ", words.Skip(Math.Max(0, Array.FindLastIndex(words, w => char.IsUpper(w[0]))))))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        private static IEnumerable<JsonObject> Cells(JsonObject row)
        {
            return (row["cells"] as JsonArray)?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>();
        }

        private static bool IsUnnamed(string header)
        {
            return header == null || Regex.IsMatch(header, @"^Column \d+$");
        }

        /// <summary>The value after "label:" (then after "label" alone) in the text, cut before the next label.</summary>
        private Evidence Find(string label, string documentHint, List<string> labels)
        {
            List<PageText> texts = Texts();
            if (!string.IsNullOrWhiteSpace(documentHint) && texts.Any(p => SameDocument(p, documentHint)))
            {
                texts = texts.Where(p => SameDocument(p, documentHint)).ToList();
            }

            // "Label:" in the label's own case first, then in any case, then the label with no separator.
            foreach (string pass in new[] { @"\s*[:#=]\s*", @"(?i)\s*[:#=]\s*", @"(?i)\s*[-:#=]?\s*" })
            {
                string caseless = pass.StartsWith("(?i)", StringComparison.Ordinal) ? "(?i)" : string.Empty;
                var regex = new Regex(caseless + @"(?<![\p{L}\p{N}])" + LabelPattern(label) + @"(?![\p{L}\p{N}])" + pass.Substring(caseless.Length) + @"(?<v>[^\r\n]+)");
                foreach (PageText page in texts)
                {
                    foreach (Match match in regex.Matches(page.Text))
                    {
                        string rest = match.Groups["v"].Value;
                        int end = rest.Length;
                        foreach (string other in labels.Where(l => !string.Equals(l, label, StringComparison.OrdinalIgnoreCase)))
                        {
                            Match next = Regex.Match(rest, @"(?<![\p{L}\p{N}])" + LabelPattern(other) + @"\s*[:#=]", RegexOptions.IgnoreCase);
                            end = next.Success && next.Index > 0 ? Math.Min(end, next.Index) : end;
                        }

                        Match cut = Regex.Match(rest, @"\s(?:\p{Lu}\S*\s+)?\S+:(?:\s|$)|\s{2,}|\t|\s\|\s");
                        end = cut.Success ? Math.Min(end, cut.Index) : end;
                        string value = rest.Substring(0, Math.Min(end, 100)).Trim().TrimEnd(',', ';');
                        // A value that starts with an amount or date ends with it ("EUR 1,200.00", "5 May 2024").
                        Match number = Regex.Match(value, @"^(?:\p{Lu}{1,3}\s?|[€$£]\s?)?-?\d[\d.,'/-]*(?:\s\p{L}{3,9}\.?\s\d{2,4}\b)?(?:\s?(?:%|[€$£]|\p{Lu}{3}\b))?");
                        value = number.Success ? number.Value.Trim() : value;
                        if (value.Length > 0)
                        {
                            string quote = page.Text.Substring(match.Index, match.Groups["v"].Index - match.Index) + value;
                            return new Evidence { Value = value, Quote = quote.Trim(), Doc = page.Doc, Page = page.Page };
                        }
                    }
                }
            }

            return null;
        }

        private JsonObject Candidate(Evidence found)
        {
            return found == null ? null : Results("find_candidate_matches").OfType<JsonArray>().SelectMany(a => a.OfType<JsonObject>())
                .FirstOrDefault(m => string.Equals(Str(m["query"]), found.Value, StringComparison.OrdinalIgnoreCase)
                    && (found.Doc == null || string.Equals(Str(m["documentPath"]), found.Doc, StringComparison.OrdinalIgnoreCase)));
        }

        private List<PageText> Texts()
        {
            var texts = new List<PageText>();
            foreach (JsonObject page in Results("get_page_text").OfType<JsonObject>())
            {
                texts.Add(new PageText { Page = Int(page["page"]) ?? 1, Text = Str(page["text"]) ?? string.Empty });
            }

            foreach (JsonObject document in Results("get_document_text").OfType<JsonObject>())
            {
                foreach (JsonObject page in (document["pages"] as JsonArray)?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>())
                {
                    texts.Add(new PageText { Doc = Str(document["documentPath"]), Name = Str(document["displayName"]), Page = Int(page["page"]) ?? 1, Text = Str(page["text"]) ?? string.Empty });
                }
            }

            return texts;
        }

        private IEnumerable<JsonNode> Results(string toolName)
        {
            return _calls.Where(c => c.Name == toolName && c.Result != null).Select(c => c.Result);
        }

        private int Count(string toolName)
        {
            return _calls.Count(c => c.Name == toolName && c.Answered && c.Error == null);
        }

        private ToolCall NewCall(string name, IDictionary<string, JsonNode> values)
        {
            JsonObject schema;
            return _tools.TryGetValue(name, out schema) ? new ToolCall { Name = name, ArgumentsJson = Arguments(schema, values).ToJsonString(JsonText) } : null;
        }

        /// <summary>Drops calls to tools not offered, repeats within the batch, and calls already made.</summary>
        private List<ToolCall> Fresh(IEnumerable<ToolCall> calls)
        {
            var seen = new HashSet<string>(_calls.Select(c => c.Name + "\n" + c.ArgumentsJson), StringComparer.Ordinal);
            return calls.Where(c => c != null && seen.Add(c.Name + "\n" + c.ArgumentsJson)).ToList();
        }

        /// <summary>Arguments per the tool's JSON schema: the known values, and for the other required properties null where allowed, else an empty value of their type.</summary>
        private static JsonObject Arguments(JsonObject schema, IDictionary<string, JsonNode> values)
        {
            var arguments = new JsonObject();
            HashSet<string> required = new HashSet<string>((schema["required"] as JsonArray)?.Select(Str) ?? Enumerable.Empty<string>());
            foreach (KeyValuePair<string, JsonNode> property in (schema["properties"] as JsonObject) ?? new JsonObject())
            {
                JsonNode value = null;
                if (values != null && values.TryGetValue(property.Key, out value) && value != null)
                {
                    arguments[property.Key] = value.Parent == null ? value : value.DeepClone();
                }
                else if (required.Contains(property.Key))
                {
                    arguments[property.Key] = EmptyValue(property.Value as JsonObject ?? new JsonObject());
                }
            }

            return arguments;
        }

        private static JsonNode EmptyValue(JsonObject propertySchema)
        {
            JsonNode type = propertySchema["type"];
            List<string> types = type is JsonArray array ? array.Select(Str).ToList() : new List<string> { Str(type) };
            if (types.Contains("null")) return null;
            if (types.Contains("integer") || types.Contains("number")) return 0;
            if (types.Contains("boolean")) return false;
            if (types.Contains("array")) return new JsonArray();
            if (types.Contains("object")) return Arguments(propertySchema, null);
            return string.Empty;
        }

        private static string Reason(Target t)
        {
            return t.Found == null
                ? "No '" + t.Label + "' label with a value was found in the document text."
                : "Value follows the label '" + t.Label + "' on page " + t.Found.Page.ToString(CultureInfo.InvariantCulture) + ".";
        }

        private static string LabelPattern(string label)
        {
            return string.Join(@"[\s_]+", (label ?? string.Empty).Split(new[] { ' ', '_', '\t' }, StringSplitOptions.RemoveEmptyEntries).Select(Regex.Escape));
        }

        private static bool SameDocument(PageText page, string hint)
        {
            string wanted = hint.Trim();
            return new[] { page.Doc, page.Name }.Where(n => !string.IsNullOrEmpty(n))
                .Select(n => n.Substring(Math.Max(n.LastIndexOf('/'), n.LastIndexOf('\\')) + 1))
                .Any(n => string.Equals(n, wanted, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(n.Contains('.') ? n.Substring(0, n.LastIndexOf('.')) : n, wanted, StringComparison.OrdinalIgnoreCase));
        }

        private static bool SameValue(string sheet, string document)
        {
            double? a = Amount(sheet), b = Amount(document);
            return a != null && b != null
                ? Math.Abs(a.Value - b.Value) < 0.005
                : string.Equals(Regex.Replace(sheet ?? string.Empty, @"[^\p{L}\p{N}]", string.Empty), Regex.Replace(document ?? string.Empty, @"[^\p{L}\p{N}]", string.Empty), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Reads "1,200.00", "1.200,00", "-5" or "EUR 30" as a number; null when it isn't one.</summary>
        private static double? Amount(string text)
        {
            Match match = Regex.Match(text ?? string.Empty, @"^\s*(?:\p{Lu}{3}\s|[€$£]\s?)?(?<n>-?\d[\d.,' ]*)(?:\s?[^\d\s]{1,3})?\s*$");
            if (!match.Success) return null;
            string number = Regex.Replace(match.Groups["n"].Value, @"[' ]", string.Empty);
            int lastComma = number.LastIndexOf(','), lastDot = number.LastIndexOf('.');
            bool commaDecimal = lastComma > lastDot && (lastDot >= 0 || number.Length - lastComma - 1 == 2);
            number = commaDecimal ? number.Replace(".", string.Empty).Replace(',', '.') : number.Replace(",", string.Empty);
            double value;
            return double.TryParse(number, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value) ? value : (double?)null;
        }

        private static string TextOf(JsonNode content)
        {
            return content is JsonArray parts ? string.Join("\n", parts.OfType<JsonObject>().Select(part => Str(part["text"])).Where(t => t != null)) : Str(content) ?? string.Empty;
        }

        internal static string Str(JsonNode node)
        {
            return node is JsonValue value && value.GetValueKind() == JsonValueKind.String ? value.GetValue<string>() : null;
        }

        private static int? Int(JsonNode node)
        {
            int result;
            return node is JsonValue value && value.TryGetValue(out result) ? result : (int?)null;
        }

        private sealed class ToolCall
        {
            public string CallId { get; set; }
            public string Name { get; set; }
            public string ArgumentsJson { get; set; }
            public bool Answered { get; private set; }
            public JsonNode Result { get; private set; }
            public string Error { get; private set; }

            public ToolCall Copy()
            {
                return (ToolCall)MemberwiseClone();
            }

            /// <summary>The add-in's tools answer {"ok":true,"result":...} or {"ok":false,"error":"..."}.</summary>
            public void TakeOutput(string output)
            {
                Answered = true;
                JsonObject envelope = null;
                try
                {
                    envelope = JsonNode.Parse(output) as JsonObject;
                }
                catch (JsonException)
                {
                }

                if (envelope != null && envelope["ok"] is JsonValue ok && ok.GetValueKind() == JsonValueKind.True)
                {
                    Result = Camel(envelope["result"]);
                }
                else
                {
                    Error = Str(envelope?["error"]) ?? output;
                }
            }
        }

        /// <summary>The add-in names some result members in snake_case (display_name), others in camelCase; read them all as camelCase.</summary>
        private static JsonNode Camel(JsonNode node)
        {
            if (node is JsonObject obj)
            {
                foreach (var pair in obj.ToList())
                {
                    obj.Remove(pair.Key);
                    obj[Regex.Replace(pair.Key, "_([a-z])", m => m.Groups[1].Value.ToUpperInvariant())] = Camel(pair.Value);
                }
            }
            else if (node is JsonArray array)
            {
                foreach (JsonNode item in array)
                {
                    Camel(item);
                }
            }

            return node;
        }

        private sealed class PageText
        {
            public string Doc, Name, Text;
            public int Page;
        }

        private sealed class Target
        {
            public string Label, Worksheet, Cell, Current, DocHint;
            public int Row;
            public bool HeaderLabel;
            public Evidence Found;
        }

        private sealed class Evidence
        {
            public string Value, Quote, Doc;
            public int Page;
        }
    }
}
