/*
 * Tracks one frozen agent run: the viewer it acts on, its manifest, and the task sessions
 * registered for it. Task sessions are keyed case-insensitively by TaskId and mirrored into
 * Manifest.Tasks, so the manifest lists the same tasks. Activity is governed by a ten-minute lease
 * kept as round-trip timestamp strings on the manifest. RenewLease pushes the expiry forward and
 * turns an interrupted run back to running, while MarkInterrupted clears the expiry so
 * LeaseExpired reads true. The static Serialize and Deserialize helpers share one camelCase,
 * unindented option set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;

namespace ExcelAddIn1
{
    internal sealed class CysaFenToolHostSession
    {
        public static readonly TimeSpan LeaseDuration = TimeSpan.FromMinutes(10);
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = false
        };
        /// <summary>
        /// Keyed without regard to case, so "T1" and "t1" name the same task; AddTask and
        /// RequireTask both rely on this.
        /// </summary>
        private readonly Dictionary<string, CysaFenToolHostTaskSession> _tasks =
            new Dictionary<string, CysaFenToolHostTaskSession>(StringComparer.OrdinalIgnoreCase);

        public CysaFenToolHostSession(ImageViewerControl viewer, CysaFenAgentRunManifest manifest)
        {
            Viewer = viewer ?? throw new ArgumentNullException(nameof(viewer));
            Manifest = manifest ?? throw new ArgumentNullException(nameof(manifest));
            if (string.IsNullOrWhiteSpace(manifest.RunId))
                throw new ArgumentException("RunId is required.", nameof(manifest));
        }

        public ImageViewerControl Viewer { get; }
        public CysaFenAgentRunManifest Manifest { get; }
        public string RunId => Manifest.RunId;
        public string WorkbookId => Manifest.WorkbookId;
        public bool GateHeld { get; set; }
        public IEnumerable<CysaFenToolHostTaskSession> Tasks => _tasks.Values;

        public bool LeaseExpired
        {
            get
            {
                DateTime expires;
                // A missing or unparseable expiry counts as expired, so after MarkInterrupted
                // nulls it the lease stays expired until RenewLease writes a new one.
                return !DateTime.TryParse(Manifest.LeaseExpiresUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out expires)
                    || DateTime.UtcNow >= expires.ToUniversalTime();
            }
        }

        public void AddTask(CysaFenToolHostTaskSession task)
        {
            if (task == null || string.IsNullOrWhiteSpace(task.TaskId))
                throw new ArgumentException("A task-bound tool session is required.", nameof(task));
            // A repeated TaskId replaces the earlier session, and its manifest entry is swapped in
            // place, so the list keeps its order and gains no duplicate.
            _tasks[task.TaskId] = task;
            var existingIndex = Manifest.Tasks.FindIndex(item => item != null && string.Equals(item.TaskId, task.TaskId, StringComparison.OrdinalIgnoreCase));
            if (existingIndex >= 0)
                Manifest.Tasks[existingIndex] = task.Manifest;
            else
                Manifest.Tasks.Add(task.Manifest);
        }

        public CysaFenToolHostTaskSession RequireTask(string taskId)
        {
            CysaFenToolHostTaskSession task;
            // The id is trimmed before lookup, so " t1 " finds a task registered as "T1".
            if (string.IsNullOrWhiteSpace(taskId) || !_tasks.TryGetValue(taskId.Trim(), out task))
                throw new InvalidOperationException("The requested task is not part of this frozen agent run: " + (taskId ?? string.Empty));
            return task;
        }

        public void RenewLease()
        {
            var now = DateTime.UtcNow;
            Manifest.LastActivityUtc = now.ToString("O", CultureInfo.InvariantCulture);
            Manifest.LeaseExpiresUtc = now.Add(LeaseDuration).ToString("O", CultureInfo.InvariantCulture);
            // Only an interrupted run is revived; a run with any other status keeps that status.
            if (string.Equals(Manifest.Status, "interrupted", StringComparison.OrdinalIgnoreCase))
            {
                Manifest.Status = "running";
                Manifest.StatusMessage = "Resumed by the invoking MCP client.";
            }
        }

        public void MarkInterrupted()
        {
            Manifest.Status = "interrupted";
            Manifest.StatusMessage = "The MCP write lease expired after ten minutes without activity.";
            Manifest.LeaseExpiresUtc = null;
        }

        public void SyncManifest()
        {
            foreach (var task in _tasks.Values)
            {
                task.SyncManifest();
            }
        }

        public static string Serialize(object value)
        {
            return value == null ? null : JsonSerializer.Serialize(value, JsonOptions);
        }

        public static T Deserialize<T>(string json) where T : class
        {
            // Blank text and JSON that fails to parse or bind both yield null instead of throwing.
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                return JsonSerializer.Deserialize<T>(json, JsonOptions);
            }
            catch
            {
                return null;
            }
        }
    }
}
