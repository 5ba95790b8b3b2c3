using System;
using System.IO;

namespace ExcelAddIn1
{
    /// <summary>
    /// Filesystem layout helpers for embedded-document temp materialization.
    /// </summary>
    internal static class EmbeddedSourceLayout
    {
        /// <summary>
        /// Per-user temp root for embedded-document copies; each source gets its own subfolder
        /// named by its id.
        /// </summary>
        internal static readonly string Root = Path.Combine(
            Path.GetTempPath(),
            "CysaFen",
            "embedded");

        // Embedded source ids are 32-hex GUID strings ("N" format), so a
        // `<root>\<sourceId>` suffix is unambiguous.
        private static readonly char[] Separators = new char[] { '\\', '/' };

        /// <summary>
        /// Accepts only the 32-hex-digit "N" GUID form, so braced or hyphenated GUIDs are rejected
        /// and ids map one-to-one to folder names.
        /// </summary>
        internal static bool IsSourceId(string value)
        {
            Guid parsed;
            return !string.IsNullOrWhiteSpace(value)
                && Guid.TryParseExact(value, "N", out parsed);
        }

        internal static bool TryGetDirectory(string sourceId, out string directory)
        {
            // An invalid id yields an empty directory and false rather than a path under the root.
            directory = IsSourceId(sourceId) ? Path.Combine(Root, sourceId) : string.Empty;
            return directory.Length > 0;
        }

        /// <summary>
        /// Recovers the embedded source id from a persisted embedded file path.
        /// The recovery anchor is the fixed `CysaFen\embedded\` tail, not the
        /// 32-hex GUID alone: matching the GUID without the anchor could resolve
        /// the wrong source, so such input is rejected instead.
        /// </summary>
        internal static bool TryParseSourceIdFromPathTail(string path, out string sourceId)
        {
            sourceId = string.Empty;
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            // Empty entries are dropped, so doubled or trailing separators do not shift the
            // segment positions checked below.
            string[] segments = path.Split(Separators, StringSplitOptions.RemoveEmptyEntries);
            int n = segments.Length;
            // The id must be the parent folder of the file (second-to-last segment), directly
            // under CysaFen\embedded; any other layout is rejected.
            if (n < 4
                || !IsSourceId(segments[n - 2])
                || !string.Equals(segments[n - 3], "embedded", StringComparison.OrdinalIgnoreCase)
                || !string.Equals(segments[n - 4], "CysaFen", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            sourceId = segments[n - 2];
            return true;
        }
    }
}
