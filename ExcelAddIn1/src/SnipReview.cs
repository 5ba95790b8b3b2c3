/*
 * Holds the review workflow for snips: a normalizer that maps free-form status text to four
 * canonical tokens, a comment record that round-trips through XML, formatters that render comment
 * lists as a dialog history or a single CSV cell, two modal WinForms dialogs, and a resolver for
 * the current user's display label. FormatHistory supplies the text shown by ShowCommentHistory,
 * and the formatters share one filter (non-null entries with non-blank bodies) and one ordinal
 * sort on the stored timestamp string. XML elements are built and read in the namespace
 * CysaFenWorkbookState.Ns, so writing and reading stay compatible only while both use it.
 */
using System;
using System.Text.Json.Serialization;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;
using System.Xml.Linq;
using Excel = Microsoft.Office.Interop.Excel;
using WinDrawing = System.Drawing;
using Word = Microsoft.Office.Interop.Word;

namespace ExcelAddIn1
{
    /// <summary>Tracks optional per-snip review state.</summary>
    public static class SnipReviewStatus
    {
        /// <summary>
        /// Canonical tokens; Normalize only ever returns one of these four, which lets DisplayLabel
        /// and IsAccepted match them exactly.
        /// </summary>
        public const string Open = "Open";
        public const string ReadyForSignOff = "ReadyForSignOff";
        public const string Accepted = "Accepted";
        public const string Declined = "Declined";

        /// <summary>
        /// Trims and matches case-insensitively, accepting "Ready" and the display text "Ready for
        /// sign-off" as aliases, so " ready " becomes ReadyForSignOff; null, blank or unrecognized
        /// input such as "Closed" falls back to Open.
        /// </summary>
        public static string Normalize(string status)
        {
            if (string.IsNullOrWhiteSpace(status))
                return Open;

            string trimmed = status.Trim();

            if (string.Equals(trimmed, ReadyForSignOff, StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, "Ready", StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, "Ready for sign-off", StringComparison.OrdinalIgnoreCase))
            {
                return ReadyForSignOff;
            }
            if (string.Equals(trimmed, Accepted, StringComparison.OrdinalIgnoreCase))
                return Accepted;
            if (string.Equals(trimmed, Declined, StringComparison.OrdinalIgnoreCase))
                return Declined;
            if (string.Equals(trimmed, Open, StringComparison.OrdinalIgnoreCase))
                return Open;
            return Open;
        }

        /// <summary>
        /// Only ReadyForSignOff gets a different human label, and that label is itself an alias
        /// Normalize accepts, so feeding a displayed label back in yields the same token.
        /// </summary>
        public static string DisplayLabel(string status)
        {
            switch (Normalize(status))
            {
                case ReadyForSignOff:
                    return "Ready for sign-off";
                case Accepted:
                    return Accepted;
                case Declined:
                    return Declined;
                default:
                    return Open;
            }
        }

        /// <summary>
        /// Ordinal comparison is enough because Normalize has already folded case and aliases into
        /// the canonical constant.
        /// </summary>
        public static bool IsAccepted(string status)
        {
            return string.Equals(Normalize(status), Accepted, StringComparison.Ordinal);
        }

        /// <summary>Resolves an explicit status token, or maps legacy Reviewed bool when a token is missing.</summary>
        public static string FromLegacyReviewed(bool isReviewed, string existingStatus)
        {
            // An explicit token wins over the boolean, so isReviewed true with "Declined" still
            // yields Declined.
            if (!string.IsNullOrWhiteSpace(existingStatus))
                return Normalize(existingStatus);
            // Only when no token exists does the boolean decide: true maps to Accepted, false to
            // Open.
            return isReviewed ? Accepted : Open;
        }
    }

    /// <summary>One note or status change on a snip.</summary>
    public sealed class SnipReviewComment
    {
        /// <summary>
        /// A new id is the 32-hex-digit GUID "N" form with no hyphens, assigned per instance unless
        /// FromXElement or a caller overwrites it.
        /// </summary>
        public string CommentId { get; set; } = Guid.NewGuid().ToString("N");
        public string Author { get; set; }
        public string Body { get; set; }
        /// <summary>
        /// Kept as text; every formatter sorts on this string ordinally, so order is chronological
        /// only when all values share one sortable layout such as ISO 8601 UTC.
        /// </summary>
        public string CreatedUtc { get; set; }

        /// <summary>User note, or <c>StatusChange</c> for a status change.</summary>
        public string Kind { get; set; } = "Comment";

        /// <summary>
        /// The id and kind attributes are always written, author and createdUtc only when
        /// non-blank, and the body child only when not null or empty, so a whitespace-only body is
        /// still stored.
        /// </summary>
        public XElement ToXElement()
        {
            XElement commentElement = new XElement(CysaFenWorkbookState.Ns + "reviewComment",
                new XAttribute("id", CommentId ?? string.Empty),
                new XAttribute("kind", Kind ?? "Comment"));

            if (!string.IsNullOrWhiteSpace(Author))
                commentElement.SetAttributeValue("author", Author);
            if (!string.IsNullOrWhiteSpace(CreatedUtc))
                commentElement.SetAttributeValue("createdUtc", CreatedUtc);
            if (!string.IsNullOrEmpty(Body))
                commentElement.Add(new XElement(CysaFenWorkbookState.Ns + "body", Body));

            return commentElement;
        }

        /// <summary>
        /// A missing id attribute gets a fresh GUID, so loading the same id-less element twice
        /// yields two different ids; a missing kind reads as Comment and a missing body as null.
        /// </summary>
        public static SnipReviewComment FromXElement(XElement element)
        {
            if (element == null)
                return null;

            return new SnipReviewComment
            {
                CommentId = (string)element.Attribute("id") ?? Guid.NewGuid().ToString("N"),
                Author = (string)element.Attribute("author"),
                CreatedUtc = (string)element.Attribute("createdUtc"),
                Kind = (string)element.Attribute("kind") ?? "Comment",
                Body = (string)element.Element(CysaFenWorkbookState.Ns + "body")
            };
        }

        /// <summary>Latest comment with a non-empty body, or an empty string when none.</summary>
        public static string FormatLatest(IList<SnipReviewComment> comments)
        {
            // Blank-body entries are skipped, then the list is sorted descending by timestamp;
            // entries with no timestamp sort as an empty string and so come last, and stable
            // sorting keeps equal timestamps in list order.
            SnipReviewComment latest = (comments ?? Enumerable.Empty<SnipReviewComment>())
                .Where(c => c != null && !string.IsNullOrWhiteSpace(c.Body))
                .OrderByDescending(c => c.CreatedUtc ?? string.Empty, StringComparer.Ordinal)
                .FirstOrDefault();

            if (latest == null)
                return string.Empty;

            string author = string.IsNullOrWhiteSpace(latest.Author) ? null : latest.Author.Trim();
            string body = latest.Body.Trim();
            // An author " reviewer1 " with body "Looks good " gives "reviewer1: Looks good";
            // without an author only the trimmed body is returned.
            return author != null ? author + ": " + body : body;
        }

        /// <summary>Multi-line list of all stored comments, oldest first (for read-only Review comments UI).</summary>
        public static string FormatHistory(IList<SnipReviewComment> comments)
        {
            // Same filter as FormatLatest but ascending, so entries with no timestamp appear
            // first.
            List<SnipReviewComment> ordered = (comments ?? Enumerable.Empty<SnipReviewComment>())
                .Where(c => c != null && !string.IsNullOrWhiteSpace(c.Body))
                .OrderBy(c => c.CreatedUtc ?? string.Empty, StringComparer.Ordinal)
                .ToList();

            // The dialog shows this placeholder rather than an empty box.
            if (ordered.Count == 0)
                return "No review comments yet.";

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < ordered.Count; i++)
            {
                SnipReviewComment entry = ordered[i];
                string when = FormatCreatedLocal(entry.CreatedUtc);
                string who = string.IsNullOrWhiteSpace(entry.Author) ? "(unknown)" : entry.Author.Trim();
                string kind = string.IsNullOrWhiteSpace(entry.Kind) ? "Comment" : entry.Kind.Trim();
                // Only the StatusChange kind is renamed for display; any other kind is shown as
                // stored, trimmed.
                if (string.Equals(kind, "StatusChange", StringComparison.OrdinalIgnoreCase))
                    kind = "Status change";
                // Each entry is a header line "[when] who — kind" followed by its trimmed body,
                // which may span several lines.
                sb.Append('[').Append(when).Append("] ").Append(who).Append(" — ").Append(kind);
                sb.AppendLine();
                sb.AppendLine(entry.Body.Trim());
                // A blank separator line goes between entries but not after the last one.
                if (i < ordered.Count - 1)
                    sb.AppendLine();
            }

            return sb.ToString();
        }

        /// <summary>Single-line format for the queue CSV (pipe-separated entries, oldest first).</summary>
        public static string FormatHistoryForCsv(IList<SnipReviewComment> comments)
        {
            // Same filter and ascending order as FormatHistory, but an empty result stays empty so
            // the CSV cell is blank rather than holding a placeholder.
            List<SnipReviewComment> ordered = (comments ?? Enumerable.Empty<SnipReviewComment>())
                .Where(c => c != null && !string.IsNullOrWhiteSpace(c.Body))
                .OrderBy(c => c.CreatedUtc ?? string.Empty, StringComparer.Ordinal)
                .ToList();

            if (ordered.Count == 0)
                return string.Empty;

            List<string> parts = new List<string>(ordered.Count);
            foreach (SnipReviewComment entry in ordered)
            {
                string when = FormatCreatedLocal(entry.CreatedUtc);
                string who = string.IsNullOrWhiteSpace(entry.Author) ? "(unknown)" : entry.Author.Trim();
                string kind = string.IsNullOrWhiteSpace(entry.Kind) ? "Comment" : entry.Kind.Trim();
                if (string.Equals(kind, "StatusChange", StringComparison.OrdinalIgnoreCase))
                    kind = "Status change";
                // Line breaks are flattened so each entry stays on one line inside the single CSV
                // cell.
                string body = FlattenCsvWhitespace(entry.Body);
                parts.Add("[" + when + "] " + who + " — " + kind + ": " + body);
            }

            return string.Join(" | ", parts);
        }

        /// <summary>
        /// CR and LF become spaces and runs of spaces collapse to one, so "a\r\n  b" becomes "a b";
        /// tabs are left untouched.
        /// </summary>
        private static string FlattenCsvWhitespace(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return string.Empty;

            string flattened = text.Replace('\r', ' ').Replace('\n', ' ');
            string[] words = flattened.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            return string.Join(" ", words);
        }

        /// <summary>
        /// The first attempt parses invariant text keeping any Z or offset; the second parses
        /// current-culture text, treating it as UTC when no zone is given. Unparseable text is
        /// returned trimmed as is, and blank input gives "unknown time".
        /// </summary>
        private static string FormatCreatedLocal(string createdUtc)
        {
            if (string.IsNullOrWhiteSpace(createdUtc))
                return "unknown time";

            if (DateTime.TryParse(
                    createdUtc,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind,
                    out DateTime utc)
                ||
                DateTime.TryParse(
                    createdUtc,
                    CultureInfo.CurrentCulture,
                    DateTimeStyles.AssumeUniversal,
                    out utc))
            {
                // A value without zone information is taken as UTC, so ToLocalTime shifts it by
                // the machine's offset instead of leaving it unchanged.
                if (utc.Kind == DateTimeKind.Unspecified)
                    utc = DateTime.SpecifyKind(utc, DateTimeKind.Utc);
                // The result is shown to the minute in local time, so seconds are dropped.
                return utc.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.CurrentCulture);
            }

            return createdUtc.Trim();
        }
    }

    internal static class SnipReviewPrompt
    {
        /// <summary>Read-only, resizable list of all saved comments for a snip (oldest first).</summary>
        public static void ShowCommentHistory(string title, IList<SnipReviewComment> comments)
        {
            // Modal and disposed by the using block; the call blocks until the user closes the
            // window.
            using (Form dialog = new Form())
            {
                dialog.Text = string.IsNullOrWhiteSpace(title) ? "Review comments" : title;
                dialog.FormBorderStyle = FormBorderStyle.Sizable;
                dialog.StartPosition = FormStartPosition.CenterScreen;
                dialog.MinimizeBox = false;
                dialog.MaximizeBox = true;
                dialog.ShowInTaskbar = false;
                dialog.ClientSize = new Size(520, 380);
                dialog.MinimumSize = new Size(400, 280);
                dialog.Font = new Font("Segoe UI", 9f);

                // An empty or null comment list shows FormatHistory's "No review comments yet."
                // text.
                var historyBox = new TextBox
                {
                    Multiline = true,
                    ReadOnly = true,
                    ScrollBars = ScrollBars.Vertical,
                    WordWrap = true,
                    Dock = DockStyle.Fill,
                    Text = SnipReviewComment.FormatHistory(comments),
                    BorderStyle = BorderStyle.FixedSingle,
                    Margin = new Padding(12)
                };

                var ok = new Button
                {
                    Text = "Close",
                    DialogResult = DialogResult.OK,
                    Dock = DockStyle.Right,
                    Width = 90,
                    Height = 28
                };

                var buttons = new Panel
                {
                    Dock = DockStyle.Bottom,
                    Height = 44,
                    Padding = new Padding(12, 8, 12, 8)
                };
                buttons.Controls.Add(ok);

                var contentPanel = new Panel
                {
                    Dock = DockStyle.Fill,
                    Padding = new Padding(12, 12, 12, 0)
                };
                contentPanel.Controls.Add(historyBox);

                dialog.Controls.Add(contentPanel);
                dialog.Controls.Add(buttons);
                // The Close button serves as both accept and cancel, so Enter and Esc both dismiss
                // the dialog; the dialog result is not used.
                dialog.AcceptButton = ok;
                dialog.CancelButton = ok;

                dialog.ShowDialog();
            }
        }

        /// <param name="comment">Comment text as entered; empty is allowed.</param>
        /// <returns>True when the user confirms with OK.</returns>
        public static bool TryGetComment(string title, string prompt, out string comment)
        {
            // Set before the dialog opens so the out value is null on every path that returns
            // false.
            comment = null;

            using (Form dialog = new Form())
            {
                dialog.Text = title ?? "Comment";
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.StartPosition = FormStartPosition.CenterScreen;
                dialog.MinimizeBox = false;
                dialog.MaximizeBox = false;
                dialog.ShowInTaskbar = false;
                dialog.ClientSize = new Size(420, 160);
                dialog.Font = new Font("Segoe UI", 9f);

                var label = new Label
                {
                    Text = prompt ?? "Comment:",
                    AutoSize = true,
                    Location = new Point(12, 12)
                };

                // AcceptsReturn is left at false, so Enter presses OK rather than starting a new
                // line; Ctrl+Enter inserts a line break.
                var textBox = new TextBox
                {
                    Multiline = true,
                    ScrollBars = ScrollBars.Vertical,
                    Location = new Point(12, 36),
                    Size = new Size(396, 70)
                };

                var ok = new Button
                {
                    Text = "OK",
                    DialogResult = DialogResult.OK,
                    Location = new Point(252, 118),
                    Size = new Size(75, 28)
                };

                var cancel = new Button
                {
                    Text = "Cancel",
                    DialogResult = DialogResult.Cancel,
                    Location = new Point(333, 118),
                    Size = new Size(75, 28)
                };

                dialog.Controls.Add(label);
                dialog.Controls.Add(textBox);
                dialog.Controls.Add(ok);
                dialog.Controls.Add(cancel);
                dialog.AcceptButton = ok;
                dialog.CancelButton = cancel;

                // Cancel, Esc and the window's close box all return false.
                if (dialog.ShowDialog() != DialogResult.OK)
                    return false;

                // The text is returned untrimmed and may be empty, so callers decide whether a
                // blank comment counts.
                comment = textBox.Text;
                return true;
            }
        }
    }

    internal static class CysaFenUserIdentity
    {
        /// <summary>
        /// Tries the Excel user name, then the Windows account, then Environment.UserName,
        /// returning the first non-blank value trimmed; if all fail it returns the literal
        /// "Unknown".
        /// </summary>
        public static string GetCurrentUserLabel()
        {
            string excelUser = TryGetExcelUserName();
            if (!string.IsNullOrWhiteSpace(excelUser))
                return excelUser.Trim();

            string windowsUser = TryGetWindowsIdentityLabel();
            if (!string.IsNullOrWhiteSpace(windowsUser))
                return windowsUser.Trim();

            try
            {
                string env = Environment.UserName;
                if (!string.IsNullOrWhiteSpace(env))
                    return env.Trim();
            }
            catch
            {
                // ignored
            }

            return "Unknown";
        }

        /// <summary>
        /// A blank source becomes "AI", so a null source with user "jdoe" gives "AI · AI (jdoe)";
        /// when the user resolves to "Unknown" in any case, the part in parentheses is left off.
        /// </summary>
        public static string FormatAiExtractedBy(string aiSource)
        {
            string source = string.IsNullOrWhiteSpace(aiSource) ? "AI" : aiSource.Trim();
            string who = GetCurrentUserLabel();
            if (string.IsNullOrWhiteSpace(who) || string.Equals(who, "Unknown", StringComparison.OrdinalIgnoreCase))
                return "AI · " + source;

            return "AI · " + source + " (" + who + ")";
        }

        private static string TryGetExcelUserName()
        {
            try
            {
                // Null-conditionals return null when the add-in or its Application is not
                // available, and the catch absorbs errors from the COM call.
                string excelUser = Globals.ThisAddIn?.Application?.UserName;
                if (!string.IsNullOrWhiteSpace(excelUser))
                    return excelUser.Trim();
            }
            catch
            {
                // ignored
            }

            return null;
        }

        private static string TryGetWindowsIdentityLabel()
        {
            try
            {
                string name = WindowsIdentity.GetCurrent()?.Name;
                if (string.IsNullOrWhiteSpace(name))
                    return null;

                name = name.Trim();
                const char separator = '\\';
                int slashIndex = name.IndexOf(separator);
                // A name ending in the backslash, such as "CORP\", has nothing after it and skips
                // stripping, so it is returned whole.
                if (slashIndex >= 0 && slashIndex + 1 < name.Length)
                {
                    string afterDomain = name.Substring(slashIndex + 1).Trim();
                    if (afterDomain.IndexOf('@') >= 0)
                        return afterDomain;

                    string domain = name.Substring(0, slashIndex);
                    if (string.Equals(domain, "AzureAD", StringComparison.OrdinalIgnoreCase))
                        return afterDomain;
                }

                const char atSign = '@';
                if (name.IndexOf(atSign) >= 0)
                    return name;

                return name;
            }
            catch
            {
                // Any failure reading the Windows identity yields null, which sends
                // GetCurrentUserLabel on to Environment.UserName.
                return null;
            }
        }
    }
}
