using System;

namespace CysaFen.Core
{
    /// <summary>What kind of resolution a workbook target produced.</summary>
    public enum WorkbookTargetKind
    {
        /// <summary>A disk file with no live Excel host.</summary>
        Headless,
        /// <summary>A workbook attached to a running Excel instance.</summary>
        Live,
    }

    /// <summary>
    /// Identifies the target an agent operation should run against. Either a
    /// headless disk path, or a live Excel instance plus a workbook identifier.
    /// The factory methods validate the inputs and absolutise paths.
    /// </summary>
    public sealed class WorkbookTarget
    {
        /// <summary>
        /// Only one set of fields is filled: Path for Headless, or the two ids for Live. The other
        /// set stays null.
        /// </summary>
        private WorkbookTarget(WorkbookTargetKind kind, string? path, string? excelInstanceId, string? workbookId)
        {
            Kind = kind;
            Path = path;
            ExcelInstanceId = excelInstanceId;
            WorkbookId = workbookId;
        }

        /// <summary>Whether this target is a headless disk path or a live Excel attachment.</summary>
        public WorkbookTargetKind Kind { get; }

        /// <summary>Absolute path on disk; populated only for headless targets.</summary>
        public string? Path { get; }

        /// <summary>Identifier of the host Excel instance; populated only for live targets.</summary>
        public string? ExcelInstanceId { get; }

        /// <summary>Workbook identifier within the host instance; populated only for live targets.</summary>
        public string? WorkbookId { get; }

        /// <summary>
        /// Creates a headless target. Rejects relative paths and any non-.xlsx/.xlsm
        /// extension, and absolutises the input via Path.GetFullPath.
        /// </summary>
        public static WorkbookTarget Headless(string path)
        {
            // Null, empty and whitespace paths all give the same message as relative paths.
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException("A headless target requires an absolute workbook path.", nameof(path));
            }

            // IsPathRooted also accepts drive-relative or root-relative forms such as
            // "\book.xlsx". GetFullPath below resolves these against the current directory.
            if (!System.IO.Path.IsPathRooted(path))
            {
                throw new ArgumentException("A headless target requires an absolute workbook path.", nameof(path));
            }

            // The extension check is case-insensitive, so "Book.XLSM" passes. A path with no
            // extension gives an empty string and is rejected.
            string extension = System.IO.Path.GetExtension(path);
            if (!string.Equals(extension, ".xlsx", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(extension, ".xlsm", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Headless targets must be .xlsx or .xlsm workbooks.", nameof(path));
            }

            return new WorkbookTarget(WorkbookTargetKind.Headless, System.IO.Path.GetFullPath(path), null, null);
        }

        /// <summary>
        /// Creates a live target keyed by the host Excel instance ID and workbook ID.
        /// Both arguments are required and trimmed of surrounding whitespace.
        /// </summary>
        public static WorkbookTarget Live(string excelInstanceId, string workbookId)
        {
            // The ids are checked before trimming, so whitespace-only values fail. Valid ids are
            // stored without surrounding whitespace, for example " 42 " becomes "42".
            if (string.IsNullOrWhiteSpace(excelInstanceId))
            {
                throw new ArgumentException("A live target requires excel_instance_id.", nameof(excelInstanceId));
            }

            if (string.IsNullOrWhiteSpace(workbookId))
            {
                throw new ArgumentException("A live target requires workbook_id.", nameof(workbookId));
            }

            return new WorkbookTarget(WorkbookTargetKind.Live, null, excelInstanceId.Trim(), workbookId.Trim());
        }
    }
}
