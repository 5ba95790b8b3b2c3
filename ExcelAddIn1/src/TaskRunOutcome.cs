using System;
using CysaFen.Core;

namespace ExcelAddIn1
{
    /// <summary>
    /// Progress event emitted while a task batch is running.
    /// </summary>
    internal sealed class TaskRunnerProgress
    {
        public string TaskId { get; set; }
        public string TaskTitle { get; set; }
        /// <summary>
        /// Index is the position of the current task within the batch of Total tasks.
        /// </summary>
        public int Index { get; set; }
        public int Total { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Outcome of executing one audit task. <see cref="Succeeded"/> is false when
    /// the status is <see cref="AuditTaskStatus.Failed"/>.
    /// </summary>
    internal sealed class TaskRunOutcome
    {
        public string TaskId { get; set; }
        public string TaskTitle { get; set; }
        public AuditTaskStatus Status { get; set; }
        public string Message { get; set; }
        public ExcelAgentRunResult RunResult { get; set; }
        public ExcelAgentCommitResult CommitResult { get; set; }
        /// <summary>
        /// Every status other than Failed counts as success, including NeedsAttention and Pending.
        /// </summary>
        public bool Succeeded { get { return Status != AuditTaskStatus.Failed; } }
    }

}
