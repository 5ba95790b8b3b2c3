/*
 * Scores how well a piece of document text matches a spreadsheet row value, as text, as a number
 * or as a date, and returns a MatchScore with a readable explanation. Text normalisation,
 * Levenshtein similarity and lenient number and date parsing feed those three scorers; the numeric
 * and date scorers fall back to text scoring when the element cannot be parsed. The same partial
 * class builds column mappings from the mapping rows and keeps named presets as JSON in
 * application settings. Applying a preset rebuilds document groups and mapping rows while mapping
 * change tracking is suppressed. It also themes the control tree recursively and converts between
 * column letters and 1-based column indexes.
 */
using System.Linq;
using System.Security.Cryptography;

using System.Collections.Concurrent;
using Cyotek.Windows.Forms;

namespace ExcelAddIn1
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.Globalization;
    using System.Net.Http;
    using System.Text;
    using System.Text.Json;
    using System.Text.RegularExpressions;
    using System.Windows.Forms;
    using System.Xml.Linq;
    using Word = Microsoft.Office.Interop.Word;
    using Excel = Microsoft.Office.Interop.Excel;
    using Docnet.Core;
    using Docnet.Core.Models;

    public sealed partial class DocSyncForm : Form
    {
        /// <summary>
        /// Tries three tiers in order and returns the first that qualifies: the whole phrase as a
        /// substring (1.0), then enough matching tokens (0.6 to 1.0), then fuzzy similarity (0.9
        /// times similarity at most). The search is ordinal, so it relies on value.NormalizedText
        /// being in the same uppercase, single-spaced form that NormalizeText produces.
        /// </summary>
        private MatchScore ScoreTextMatch(string elementText, RowValue value, MatchingOptions options)
        {
            string normalizedElement = NormalizeText(elementText);
            if (string.IsNullOrEmpty(normalizedElement) || string.IsNullOrEmpty(value?.NormalizedText))
            {
                return MatchScore.None;
            }

            // Containment is checked one way only. The element must contain the value's phrase. An
            // element that is only a fragment of the value does not match here.
            if (normalizedElement.IndexOf(value.NormalizedText, StringComparison.Ordinal) >= 0)
            {
                return new MatchScore(1.0, "Exact text match (full phrase found)");
            }

            if (options.AllowPartialMatches)
            {
                string[] tokens = value.NormalizedText.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (tokens.Length > 0)
                {
                    // Tokens of two characters or fewer never count as matched, but they still
                    // count in the denominator. For example, "AB COMPANY LTD" inside an element
                    // holding "COMPANY" and "LTD" gives 2/3, so the score is 0.6 + 0.667 × 0.4 ≈
                    // 0.867.
                    int matchedTokens = tokens.Count(token =>
                        token.Length > 2 && normalizedElement.IndexOf(token, StringComparison.Ordinal) >= 0);
                    double fraction = (double)matchedTokens / tokens.Length;
                    // Below half of the tokens the tier is abandoned and fuzzy matching gets its
                    // chance. When every token is found but not as one contiguous phrase, the
                    // score still reaches 1.0.
                    if (fraction >= 0.5)
                    {
                        return new MatchScore(0.6 + fraction * 0.4,
                            $"Partial token match ({matchedTokens}/{tokens.Length} tokens)");
                    }
                }
            }

            if (options.UseFuzzyMatching)
            {
                // Similarity is taken over the whole normalised element. A long element with a
                // short value therefore scores low, because the distance is divided by the longer
                // length.
                double similarity = CalculateSimilarity(normalizedElement, value.NormalizedText);
                if (similarity >= 0.55)
                {
                    // The 0.9 factor keeps a fuzzy match below an exact one. The 0.55 threshold
                    // means the lowest fuzzy score returned is 0.495.
                    return new MatchScore(similarity * 0.9, $"Fuzzy text match (similarity {similarity:P0})");
                }
            }

            return MatchScore.None;
        }

        /// <summary>
        /// Compares the row's numeric value with every numeric reading of the element and scores
        /// the closest one: 1.0 when exact, or 0.6 to 1.0 inside the tolerance band. When the
        /// element yields no number at all, text scoring is used instead.
        /// </summary>
        private MatchScore ScoreNumericMatch(string elementText, RowValue value, MatchingOptions options)
        {
            if (value?.NumericValue == null)
            {
                return MatchScore.None;
            }

            var parsedCandidates = ParseDoubleCandidates(elementText).ToList();
            if (parsedCandidates.Count == 0)
            {
                // With no parsable number, the text score is kept unchanged. Only its explanation
                // gets a prefix, so callers can see that the number was compared as text.
                MatchScore textMatch = ScoreTextMatch(elementText, value, options);
                if (textMatch.Score <= 0)
                {
                    return MatchScore.None;
                }

                string explanation = string.IsNullOrWhiteSpace(textMatch.Explanation)
                    ? "Parsed as text (numeric parsing failed)"
                    : "Parsed as text: " + textMatch.Explanation;

                return new MatchScore(textMatch.Score, explanation);
            }

            // Because ParseDoubleCandidates can return several readings (for example 1.234 and
            // 1234), the one nearest the target decides the delta.
            double delta = Math.Abs(parsedCandidates
                .OrderBy(parsed => Math.Abs(parsed - value.NumericValue.Value))
                .First() - value.NumericValue.Value);

            // double.Epsilon is the smallest positive double, so in practice this accepts only
            // exact equality.
            if (delta <= double.Epsilon)
            {
                return new MatchScore(1.0, "Exact numeric match");
            }

            // A tolerance of zero or less turns off approximate numeric matching entirely.
            if (options.NumericToleranceFraction <= 0)
            {
                return MatchScore.None;
            }

            // The band is the tolerance fraction of the target's magnitude, with the fraction
            // itself as a floor so targets near zero still get a band. Example: target 200 with
            // fraction 0.05 gives a band of 10. A delta of 4 gives closeness 0.6 and a score of
            // 0.84. A target of 0 gets a band of 0.05.
            double baseValue = Math.Max(Math.Abs(value.NumericValue.Value) * options.NumericToleranceFraction, options.NumericToleranceFraction);
            if (baseValue <= 0)
            {
                return MatchScore.None;
            }

            if (delta <= baseValue)
            {
                double closeness = Math.Max(0.0, 1.0 - delta / baseValue);
                // The fraction is shown as a percentage, so 0.05 appears as "+/-5%".
                double percentTolerance = options.NumericToleranceFraction * 100.0;
                return new MatchScore(0.6 + closeness * 0.4,
                    $"Within numeric tolerance +/-{percentTolerance:0.##}% (delta {delta:0.###})");
            }

            return MatchScore.None;
        }

        /// <summary>
        /// Scores a date value: an exact day gives 1.0, the same month and year gives 0.75, and
        /// within five days gives 0.5 to 1.0. Elements that do not parse as a date are scored as
        /// text against the value's normalised text.
        /// </summary>
        private MatchScore ScoreDateMatch(string elementText, RowValue value, MatchingOptions options)
        {
            if (value?.DateValue == null)
            {
                return MatchScore.None;
            }

            if (!TryParseDate(elementText, out DateTime parsed))
            {
                return ScoreTextMatch(elementText, value, options);
            }

            // TotalDays includes the time of day, so values with times can differ by fractions of
            // a day.
            double dayDelta = Math.Abs((parsed - value.DateValue.Value).TotalDays);
            // Anything under half a day apart counts as the same date, which absorbs time-of-day
            // differences.
            if (dayDelta < 0.5)
            {
                return new MatchScore(1.0, "Exact date match");
            }

            // This check runs before the fuzzy one, so a same-month date takes 0.75 even when
            // fuzzy scoring would give more. For example, two days apart would give 0.5 + 0.5 ×
            // 0.6 = 0.8 under the fuzzy rule.
            if (options.AllowPartialMatches && parsed.Month == value.DateValue.Value.Month &&
                parsed.Year == value.DateValue.Value.Year)
            {
                return new MatchScore(0.75, "Month/year match (day differs)");
            }

            if (options.UseFuzzyMatching && dayDelta <= 5)
            {
                // The score falls linearly with distance. Three days apart gives 0.5 + 0.5 × (1 −
                // 0.6) = 0.7, and five days gives 0.5. This tier can also match across a month
                // boundary.
                return new MatchScore(Math.Max(0.0, 0.5 + (0.5 * (1 - dayDelta / 5.0))),
                    $"Approximate date match ({dayDelta:0.#} day delta)");
            }

            return MatchScore.None;
        }

        /// <summary>
        /// Keeps only letters and digits, uppercased with the invariant culture, and collapses each
        /// run of whitespace into one space. Punctuation is dropped outright, so "A-B" becomes "AB"
        /// rather than "A B".
        /// </summary>
        private static string NormalizeText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            StringBuilder builder = new StringBuilder(text.Length);
            bool previousWasSeparator = false;

            foreach (char ch in text)
            {
                if (char.IsLetterOrDigit(ch))
                {
                    builder.Append(char.ToUpperInvariant(ch));
                    previousWasSeparator = false;
                }
                else if (char.IsWhiteSpace(ch))
                {
                    // Punctuation neither adds a space nor resets the flag, so "A , B" normalises
                    // to "A B". Leading whitespace is skipped because the builder is still empty,
                    // and Trim removes a trailing space.
                    if (!previousWasSeparator && builder.Length > 0)
                    {
                        builder.Append(' ');
                        previousWasSeparator = true;
                    }
                }
            }

            return builder.ToString().Trim();
        }

        /// <summary>
        /// Source values go through exactly the same normalisation as document text, so the ordinal
        /// comparisons in the scorers line up.
        /// </summary>
        private static string NormalizeSourceValue(string text)
        {
            return NormalizeText(text);
        }

        /// <summary>
        /// Builds an identity string for a candidate from its normalised document path, page index
        /// and bounding rectangle, joined with '|'. A null candidate yields an empty key.
        /// </summary>
        private static string CandidateKey(MatchCandidate candidate)
        {
            if (candidate == null)
            {
                return string.Empty;
            }

            // OriginalPath is preferred, and DisplayName is used only when the document has no
            // path.
            string path = candidate.Document?.OriginalPath ?? candidate.Document?.DisplayName ?? string.Empty;
            Rectangle bounds = DeriveRectangle(candidate.Element);
            return $"{NormalizeWorkbookPath(path)}|{candidate.PageIndex}|{bounds.X},{bounds.Y},{bounds.Width},{bounds.Height}";
        }

        /// <summary>
        /// Turns edit distance into a 0 to 1 similarity by dividing by the longer length. For
        /// example, "KITTEN" and "SITTING" have distance 3 and maximum length 7, giving about
        /// 0.571.
        /// </summary>
        private static double CalculateSimilarity(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
            {
                return 0.0;
            }

            int distance = LevenshteinDistance(a, b);
            double maxLength = Math.Max(a.Length, b.Length);
            return 1.0 - (distance / maxLength);
        }

        /// <summary>
        /// Classic dynamic-programming edit distance. It allocates a full (|a|+1) × (|b|+1) matrix,
        /// so time and memory grow with the product of the two lengths.
        /// </summary>
        private static int LevenshteinDistance(string a, string b)
        {
            int[,] dp = new int[a.Length + 1, b.Length + 1];
            for (int i = 0; i <= a.Length; i++)
            {
                // The first column and first row hold the cost of deleting or inserting every
                // character of a prefix.
                dp[i, 0] = i;
            }
            for (int j = 0; j <= b.Length; j++)
            {
                dp[0, j] = j;
            }

            for (int i = 1; i <= a.Length; i++)
            {
                for (int j = 1; j <= b.Length; j++)
                {
                    int cost = a[i - 1] == b[j - 1] ? 0 : 1;
                    // Each cell takes the cheapest of deletion, insertion, or substitution
                    // (substitution is free when the characters match).
                    dp[i, j] = Math.Min(
                        Math.Min(dp[i - 1, j] + 1, dp[i, j - 1] + 1),
                        dp[i - 1, j - 1] + cost);
                }
            }

            return dp[a.Length, b.Length];
        }

        /// <summary>
        /// Tries the current culture first, then the invariant culture, then a cleaned form. For
        /// example, if neither culture accepts "(1 234.50)", removing spaces and turning the
        /// parentheses into a minus sign gives "-1234.50", which parses as -1234.5.
        /// </summary>
        private static bool TryParseDouble(string text, out double value)
        {
            value = 0.0;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            text = text.Trim();
            if (double.TryParse(text, NumberStyles.Any, CultureInfo.CurrentCulture, out value))
            {
                return true;
            }

            if (double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out value))
            {
                return true;
            }

            string cleaned = text.Replace(" ", string.Empty);
            if (cleaned.StartsWith("(") && cleaned.EndsWith(")"))
            {
                cleaned = "-" + cleaned.Trim('(', ')');
            }

            // After cleaning, only digits, '.', ',', '-' and '+' remain, so currency symbols and
            // units are discarded before the final invariant parse.
            cleaned = new string(cleaned.Where(ch => char.IsDigit(ch) || ch == '.' || ch == ',' || ch == '-' || ch == '+').ToArray());

            if (double.TryParse(cleaned, NumberStyles.Any, CultureInfo.InvariantCulture, out value))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Collects every distinct reading of the text as a number, in this order: current culture,
        /// invariant culture, then separator heuristics. For "1.234" the list holds 1.234 and 1234,
        /// and ScoreNumericMatch picks whichever is nearer its target.
        /// </summary>
        private static IEnumerable<double> ParseDoubleCandidates(string text)
        {
            var values = new List<double>();
            if (string.IsNullOrWhiteSpace(text))
            {
                return values;
            }

            string trimmed = text.Trim();
            string cleaned = trimmed.Replace(" ", string.Empty);
            // The parentheses are detected before filtering, because the filter removes them.
            bool isParenthesizedNegative = cleaned.StartsWith("(") && cleaned.EndsWith(")");

            cleaned = new string(cleaned.Where(ch =>
                char.IsDigit(ch) || ch == '.' || ch == ',' || ch == '-' || ch == '+').ToArray());

            if (isParenthesizedNegative)
            {
                // Only leading signs are stripped before a single minus is prefixed, so "(-5)"
                // still becomes -5.
                cleaned = "-" + cleaned.TrimStart('-', '+');
            }

            if (string.IsNullOrWhiteSpace(cleaned))
            {
                return values;
            }

            // Drops NaN and infinities and skips exact duplicates, so the same value parsed under
            // two cultures appears once.
            void TryAdd(string candidate, CultureInfo culture)
            {
                if (double.TryParse(candidate, NumberStyles.Any, culture, out var parsed) &&
                    !double.IsNaN(parsed) &&
                    !double.IsInfinity(parsed))
                {
                    if (!values.Any(existing => Math.Abs(existing - parsed) <= double.Epsilon))
                    {
                        values.Add(parsed);
                    }
                }
            }

            TryAdd(cleaned, CultureInfo.CurrentCulture);
            TryAdd(cleaned, CultureInfo.InvariantCulture);

            int lastComma = cleaned.LastIndexOf(',');
            int lastDot = cleaned.LastIndexOf('.');

            bool hasComma = lastComma >= 0;
            bool hasDot = lastDot >= 0;

            if (hasComma && hasDot)
            {
                // When both separators appear, whichever comes last is treated as the decimal
                // point. "1.234,56" drops the dots and becomes "1234.56". "1,234.56" drops the
                // commas and gives 1234.56.
                bool commaAsDecimal = lastComma > lastDot;
                char thousandSeparator = commaAsDecimal ? '.' : ',';
                string normalized = cleaned.Replace(thousandSeparator.ToString(), string.Empty);
                if (commaAsDecimal)
                {
                    normalized = normalized.Replace(',', '.');
                }

                TryAdd(normalized, CultureInfo.InvariantCulture);
            }
            else if (hasComma || hasDot)
            {
                // With only one kind of separator, it is first tried as a thousands separator and
                // removed. A comma is also tried as a decimal point, so "12,5" yields both 125 and
                // 12.5. A dot as a decimal point is already covered by the invariant parse.
                char presentSeparator = hasComma ? ',' : '.';
                string normalized = cleaned.Replace(presentSeparator.ToString(), string.Empty);
                TryAdd(normalized, CultureInfo.InvariantCulture);

                if (presentSeparator == ',')
                {
                    string altNormalized = cleaned.Replace(',', '.');
                    TryAdd(altNormalized, CultureInfo.InvariantCulture);
                }
            }

            return values;
        }

        /// <summary>
        /// Tries a whole-text parse in the current culture, then in the invariant culture. After
        /// that it scans for date-like tokens such as day-month-year words, month-day-year words,
        /// or numeric dates with '.', '/' or '-'.
        /// </summary>
        private static bool TryParseDate(string text, out DateTime date)
        {
            date = default;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            if (DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out date))
            {
                return true;
            }

            if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
            {
                return true;
            }

            // Support common documents formats like "1 January 2024" or "Jan 5, 2024"
            foreach (Match match in Regex.Matches(text, @"\b(?:\d{1,2}\s+[A-Za-z]{3,9}\s+\d{2,4}|[A-Za-z]{3,9}\s+\d{1,2},?\s+\d{2,4}|\d{1,4}[./-]\d{1,2}[./-]\d{1,4})\b", RegexOptions.CultureInvariant))
            {
                // Matches are visited left to right, and the first token that
                // Utils.TryParseDateToken accepts wins, so text holding several dates yields the
                // earliest one in reading order.
                var normalized = Utils.TryParseDateToken(match.Value);
                if (normalized.HasValue)
                {
                    date = normalized.Value;
                    return true;
                }
            }

            return false;
        }

        private sealed partial class CandidateSelectionForm : Form
        {
            private readonly ListView _listView;
            private readonly Button _okButton;
            private readonly Button _skipButton;
            private readonly Button _cancelButton;
            private readonly Button _jumpButton;
            private readonly CheckBox _rememberCheckBox;
            private readonly CheckBox _ignoreCheckBox;
            private readonly Action<MatchCandidate> _previewCallback;

            /// <summary>
            /// The chosen candidate and result are exposed through properties. SelectionResult
            /// starts as Cancel, so it reads as cancelled unless something sets it.
            /// </summary>
            public MatchCandidate SelectedCandidate { get; private set; }
            /// <summary>
            /// RememberChoice and IgnoreSelected read the checkboxes live rather than caching a
            /// value.
            /// </summary>
            public bool RememberChoice => _rememberCheckBox.Checked;
            public bool IgnoreSelected => _ignoreCheckBox.Checked;
            public Point? LastWindowLocation { get; private set; }
            public DialogResult SelectionResult { get; private set; } = DialogResult.Cancel;
        }

        /// <summary>
        /// Turns each mapping row into a ColumnMapping only when both the input and output
        /// selections are non-blank and convert to valid column indexes. Other rows are skipped
        /// silently. A row with no group selected falls back to the preferred mapping group.
        /// </summary>
        private List<ColumnMapping> GetMappings()
        {
            List<ColumnMapping> result = new List<ColumnMapping>();

            foreach (var row in _mappingRows)
            {
                string selectedGroupId = GetSelectedGroupId(row.GroupCombo) ?? GetPreferredMappingGroupId();

                string inputSelection = GetInputColumnSelection(row.InputCombo);
                string outputSelection = ExtractColumnLetter(row.OutputCombo.Text);

                if (!string.IsNullOrWhiteSpace(inputSelection) && !string.IsNullOrWhiteSpace(outputSelection))
                {
                    // Indexes are 1-based ("A" is 1, "AA" is 27). Any character outside A–Z after
                    // trimming drops the row.
                    if (TryConvertColumnLetterToIndex(inputSelection.Trim(), out int inputIndex) &&
                        TryConvertColumnLetterToIndex(outputSelection.Trim(), out int outputIndex))
                    {
                        result.Add(new ColumnMapping
                        {
                            GroupId = selectedGroupId,
                            GroupName = GetDocumentGroupDisplayName(selectedGroupId),
                            UseOcr = row.UseOcrCheckBox != null && row.UseOcrCheckBox.Checked,
                            InputColumn = inputSelection.ToUpperInvariant(),
                            OutputColumn = outputSelection.ToUpperInvariant(),
                            InputColumnIndex = inputIndex,
                            OutputColumnIndex = outputIndex
                        });
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Seventy-eight columns covers A–Z, AA–AZ and BA–BZ.
        /// </summary>
        private static readonly string[] ColumnLetterOptions = GenerateColumnLetters(78).ToArray();

        private static IEnumerable<string> GenerateColumnLetters(int maxColumns)
        {
            // Requests below 26 are raised so that at least A–Z is always produced.
            maxColumns = Math.Max(maxColumns, 26); // Ensure at least A–Z.
            for (int i = 1; i <= maxColumns; i++)
            {
                yield return ConvertColumnIndexToName(i);
            }
        }

        #region Preset Management

        /// <summary>
        /// Replaces the in-memory list and the combo items with what is stored in settings.
        /// Malformed JSON is swallowed and leaves the list empty. The combo shows names sorted
        /// case-insensitively, while _presets keeps the stored order.
        /// </summary>
        private void LoadPresets()
        {
            _presets.Clear();
            _presetCombo.Items.Clear();

            string stored = ExcelAddIn1.Properties.Settings.Default.DocSyncPresets;
            if (!string.IsNullOrWhiteSpace(stored))
            {
                try
                {
                    var deserialized = JsonSerializer.Deserialize<List<DocSyncPreset>>(stored);
                    if (deserialized != null)
                    {
                        _presets.AddRange(deserialized);
                    }
                }
                catch
                {
                    // Ignore invalid preset data.
                }
            }

            foreach (var preset in _presets.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase))
            {
                _presetCombo.Items.Add(preset.Name);
            }
        }

        /// <summary>
        /// Serialises the entire preset list. Any failure is swallowed, so the in-memory list can
        /// differ from what was stored.
        /// </summary>
        private void SavePresets()
        {
            try
            {
                ExcelAddIn1.Properties.Settings.Default.DocSyncPresets = JsonSerializer.Serialize(_presets);
                ExcelAddIn1.Properties.Settings.Default.Save();
            }
            catch
            {
                // Saving presets is best-effort.
            }
        }

        /// <summary>
        /// Takes its mappings from GetMappings, so incomplete or invalid rows are not saved. Groups
        /// keep only their id and name, not their checked documents.
        /// </summary>
        private DocSyncPreset CaptureCurrentPreset(string name)
        {
            var mappings = GetMappings()
                .Select(m => new DocSyncMapping
                {
                    GroupId = m.GroupId,
                    GroupName = m.GroupName,
                    UseOcr = m.UseOcr,
                    Input = m.InputColumn,
                    Output = m.OutputColumn
                })
                .ToList();

            var groups = _documentGroups
                .Select(group => new DocSyncPresetGroup
                {
                    Id = group.Id,
                    Name = group.Name
                })
                .ToList();

            return new DocSyncPreset
            {
                Name = name?.Trim(),
                HeaderRow = (int)_headerRowUpDown.Value,
                UseFuzzy = _fuzzyMatchCheckBox.Checked,
                AllowPartial = _partialMatchCheckBox.Checked,
                NumericTolerance = (double)_numericToleranceUpDown.Value,
                Confidence = (double)_confidenceThresholdUpDown.Value,
                MaxReviewCandidates = (int)_maxReviewCandidatesUpDown.Value,
                AutoChooseBestCandidate = _autoChooseBestCandidateCheckBox != null && _autoChooseBestCandidateCheckBox.Checked,
                Groups = groups,
                Mappings = mappings
            };
        }

        private void ApplySelectedPreset()
        {
            if (_presetCombo.SelectedItem == null)
            {
                return;
            }

            string name = _presetCombo.SelectedItem.ToString();
            var preset = _presets.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            if (preset == null)
            {
                return;
            }

            // Options
            _headerRowUpDown.Value = Math.Min(Math.Max(_headerRowUpDown.Minimum, preset.HeaderRow), _headerRowUpDown.Maximum);
            _fuzzyMatchCheckBox.Checked = preset.UseFuzzy;
            _partialMatchCheckBox.Checked = preset.AllowPartial;
            // Each numeric value is clamped into its control's Minimum–Maximum range, because
            // NumericUpDown throws when Value is set outside that range.
            _numericToleranceUpDown.Value = (decimal)Math.Max((double)_numericToleranceUpDown.Minimum, Math.Min((double)_numericToleranceUpDown.Maximum, preset.NumericTolerance));
            _confidenceThresholdUpDown.Value = (decimal)Math.Max((double)_confidenceThresholdUpDown.Minimum, Math.Min((double)_confidenceThresholdUpDown.Maximum, preset.Confidence));
            // A stored count of zero or less falls back to 5 before clamping.
            int presetReviewCandidates = preset.MaxReviewCandidates > 0 ? preset.MaxReviewCandidates : 5;
            _maxReviewCandidatesUpDown.Value = Math.Max(
                _maxReviewCandidatesUpDown.Minimum,
                Math.Min(_maxReviewCandidatesUpDown.Maximum, (decimal)presetReviewCandidates));
            _autoChooseBestCandidateCheckBox.Checked = preset.AutoChooseBestCandidate;
            UpdateCandidateReviewControls();

            // Document groups are replaced only when the preset defines at least one. Otherwise
            // the current groups stay as they are.
            if (preset.Groups != null && preset.Groups.Count > 0)
            {
                // The on-screen document checks are persisted first, so the snapshots below
                // include them.
                PersistDisplayedDocumentGroupSelection();

                var previousState = _documentGroups.ToDictionary(
                    group => group.Id,
                    group => new HashSet<string>(group.CheckedDocumentPaths, StringComparer.OrdinalIgnoreCase),
                    StringComparer.OrdinalIgnoreCase);
                // Name lookup is the fallback when a preset group's id is unknown. The first
                // existing group with a given name wins, and null names are keyed as empty.
                var previousStateByName = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
                foreach (var existingGroup in _documentGroups)
                {
                    if (!previousStateByName.ContainsKey(existingGroup.Name ?? string.Empty))
                    {
                        previousStateByName[existingGroup.Name ?? string.Empty] =
                            new HashSet<string>(existingGroup.CheckedDocumentPaths, StringComparer.OrdinalIgnoreCase);
                    }
                }

                _documentGroups.Clear();
                foreach (var presetGroup in preset.Groups)
                {
                    var group = CreateDocumentGroup(presetGroup.Name, false, presetGroup.Id);
                    // Automatic selection is turned off, so only documents carried over by id or
                    // name start checked.
                    group.AutoSelectAllAvailableDocuments = false;
                    if (!string.IsNullOrWhiteSpace(presetGroup.Id) &&
                        previousState.TryGetValue(presetGroup.Id, out var previousDocuments))
                    {
                        group.CheckedDocumentPaths.UnionWith(previousDocuments);
                    }
                    else if (!string.IsNullOrWhiteSpace(presetGroup.Name) &&
                             previousStateByName.TryGetValue(presetGroup.Name, out var matchingByName))
                    {
                        group.CheckedDocumentPaths.UnionWith(matchingByName);
                    }

                    _documentGroups.Add(group);
                }
                EnsureDocumentGroupsInitialized();
                // The list is non-empty here, because the preset contributed at least one group.
                _activeDocumentGroupId = _documentGroups[0].Id;
                RefreshDocumentGroupSelector();
                // Group options are refreshed before the mapping rows are rebuilt, so the new rows
                // can reference the new groups.
                PopulateMappingGroupOptions();
                RefreshDocumentList();
            }

            // Tracking is suppressed while rows are rebuilt programmatically, so these changes are
            // not treated as user edits. The finally block restores tracking even if adding a row
            // throws.
            _suppressMappingChangeTracking = true;
            try
            {
                ClearMappingRows();

                if (preset.Mappings != null && preset.Mappings.Count > 0)
                {
                    foreach (var map in preset.Mappings)
                    {
                        AddMappingRow(map.Input, map.Output, map.GroupId, map.UseOcr);
                    }
                }
                else
                {
                    // A preset without mappings still leaves one blank row, bound to the preferred
                    // group.
                    AddMappingRow(null, null, GetPreferredMappingGroupId());
                }
            }
            finally
            {
                _suppressMappingChangeTracking = false;
            }

            _mappingRowsAutoGenerated = false;
            _autoGeneratedMappingSignature = null;
        }

        /// <summary>
        /// The name comes from the combo's free text. An existing preset with the same name,
        /// compared case-insensitively, is replaced. The text is set again afterwards because
        /// LoadPresets clears the combo items.
        /// </summary>
        private void SaveCurrentAsPreset()
        {
            string name = _presetCombo.Text?.Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                MessageBox.Show("Enter a preset name to save.", "Doc Sync", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var preset = CaptureCurrentPreset(name);
            // Replace existing preset with the same name.
            _presets.RemoveAll(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            _presets.Add(preset);
            SavePresets();
            LoadPresets();
            _presetCombo.Text = name;
        }

        /// <summary>
        /// Removes every preset whose name matches the selection case-insensitively, stores the
        /// list, reloads the combo and clears its text.
        /// </summary>
        private void DeleteSelectedPreset()
        {
            if (_presetCombo.SelectedItem == null)
            {
                return;
            }

            string name = _presetCombo.SelectedItem.ToString();
            _presets.RemoveAll(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            SavePresets();
            LoadPresets();
            _presetCombo.Text = string.Empty;
        }

        #endregion

        /// <summary>
        /// When no custom colour is given, the dark theme uses fixed dark greys and the light theme
        /// uses system colours. Input-type controls get their own box colour.
        /// </summary>
        public void ApplyTheme(bool useDark, Color? customBackColor = null)
        {
            _useDarkTheme = useDark;

            var back = customBackColor ?? (useDark ? ColorTranslator.FromHtml("#212121") : SystemColors.Control);
            var fore = useDark ? Color.WhiteSmoke : SystemColors.ControlText;
            var panel = useDark ? ColorTranslator.FromHtml("#2b2b2b") : SystemColors.Control;
            var boxBack = useDark ? Color.FromArgb(45, 45, 45) : Color.White;

            // Walks the whole control tree recursively. Tag values let controls opt out of the
            // foreground colour ("step-badge", "step-title") or the background colour
            // ("preserve-back").
            void Apply(Control ctl)
            {
                // Skip controls opting out of theme (e.g. colored Doc Output status label).
                var preserveBack = string.Equals(ctl.Tag as string, "preserve-back", StringComparison.OrdinalIgnoreCase);
                var useAccentFore = string.Equals(ctl.Tag as string, "step-badge", StringComparison.OrdinalIgnoreCase);
                var isStepTitle = string.Equals(ctl.Tag as string, "step-title", StringComparison.OrdinalIgnoreCase);
                // Step badges and titles keep their own text colours
                if (!useAccentFore && !isStepTitle)
                    ctl.ForeColor = fore;
                // "preserve-back" is honoured only in the light theme. In the dark theme those
                // controls are repainted like the rest.
                if (!preserveBack || useDark)
                {
                    // Text boxes, combos, numeric spinners and list boxes take the box colour.
                    // Panels take the panel colour, and everything else takes the form background.
                    ctl.BackColor = ctl is TextBox || ctl is ComboBox || ctl is NumericUpDown || ctl is CheckedListBox || ctl is ListBox
                        ? boxBack
                        : (ctl is Panel ? panel : back);
                }
                else if (preserveBack)
                {
                    if (ctl is GroupBox groupBox) groupBox.ForeColor = fore;
                }

                foreach (Control child in ctl.Controls)
                {
                    Apply(child);
                }
            }

            Apply(this);

            // Status bar area explicit handling (covers small label that may host colors)
            if (_statusLabel != null)
            {
                // The status label is set after the walk, so it ends up with the theme colours
                // whatever its tag.
                _statusLabel.BackColor = back;
                _statusLabel.ForeColor = fore;
            }

            // Refresh wizard-step badge colours so they switch palette between dark / light themes.
            if (_stepIndicators != null && _stepIndicators.Count > 0)
                UpdateStepper();
        }

        /// <summary>
        /// Bijective base-26 conversion from a 1-based index to letters. For 28: 27 % 26 gives 'B',
        /// then 27 / 26 = 1, which steps down to 0 and gives 'A', so the result is "AB". Zero or a
        /// negative index gives an empty string.
        /// </summary>
        private static string ConvertColumnIndexToName(int index)
        {
            var stack = new Stack<char>();

            while (index > 0)
            {
                index--;
                stack.Push((char)('A' + (index % 26)));
                index /= 26;
            }

            return new string(stack.ToArray());
        }

        private static bool TryConvertColumnLetterToIndex(string text, out int columnIndex)
        {
            columnIndex = 0;

            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            text = text.Trim().ToUpperInvariant();

            foreach (char ch in text)
            {
                if (ch < 'A' || ch > 'Z')
                {
                    return false;
                }

                // Each letter shifts the running total by 26 and adds its 1-based value. "AB"
                // gives 1 × 26 + 2 = 28, which is the inverse of ConvertColumnIndexToName.
                columnIndex = (columnIndex * 26) + (ch - 'A' + 1);
            }

            return columnIndex > 0;
        }
    }
}
