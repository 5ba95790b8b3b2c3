/*
 * Keeps a single license session as JSON encrypted with DPAPI for the current user. Reads and
 * writes run under a named mutex derived from the file path, so processes sharing the file take
 * turns. TryWrite is compare-and-swap on Revision: null deletes the file, and other values go to a
 * temporary file that then replaces the old one. A missing, oversized, undecryptable or malformed
 * file reads as no session.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace CysaFen.Licensing
{
    public sealed class McpLicenseSession
    {
        public string Revision { get; set; }
        public string ProjectId { get; set; }
        public string LicenseKey { get; set; }
        public string DeviceId { get; set; }
        public string Entitlement { get; set; }
        /// <summary>
        /// Null means no denial is recorded; the client clears it when it saves a verified
        /// entitlement.
        /// </summary>
        public string DenialCode { get; set; }
    }

    public sealed class ProtectedMcpSessionStore : IMcpSessionStore
    {
        /// <summary>
        /// Extra DPAPI entropy; Unprotect fails unless the same bytes are supplied.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("CysaFen-MCP-Session-v1");
        private readonly string _path;
        private readonly string _mutexName;
        public static string DefaultPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CysaFen", "Licensing", "mcp-session.dat");
        /// <summary>
        /// The full path is upper-cased before hashing, so differently cased spellings of one path
        /// share a mutex. "Local\" scopes the mutex to the current session.
        /// </summary>
        public ProtectedMcpSessionStore(string path = null) { _path = Path.GetFullPath(path ?? DefaultPath); _mutexName = "Local\\CysaFen.McpLicense." + McpEntitlementVerifier.Hash(_path.ToUpperInvariant()); }

        public McpLicenseSession Read() => Locked(ReadFile);
        public bool TryWrite(McpLicenseSession session, string expectedRevision) => Locked(() =>
        {
            // A null expectedRevision matches when no readable session exists, which is how a
            // first session is created, and lets a corrupt file be overwritten.
            if (ReadFile()?.Revision != expectedRevision) return false;
            if (session == null) { if (File.Exists(_path)) File.Delete(_path); return true; }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            var data = ProtectedData.Protect(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(session)), Entropy, DataProtectionScope.CurrentUser);
            var temp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // CreateNew with a unique name avoids clobbering; Flush(true) pushes the bytes to
                // disk before the swap.
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(data, 0, data.Length); stream.Flush(true); }
                // File.Replace swaps an existing file in one step. The finally block deletes the
                // temporary file only if it was left behind by a failure.
                if (File.Exists(_path)) File.Replace(temp, _path, null); else File.Move(temp, _path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
            return true;
        });
        private McpLicenseSession ReadFile()
        {
            try
            {
                // The 32768-byte cap is checked before decryption.
                if (!File.Exists(_path) || new FileInfo(_path).Length > 32768) return null;
                var session = JsonSerializer.Deserialize<McpLicenseSession>(ProtectedData.Unprotect(File.ReadAllBytes(_path), Entropy, DataProtectionScope.CurrentUser));
                // A session without a revision is discarded, since every compare-and-swap depends
                // on one.
                return session != null && !string.IsNullOrEmpty(session.Revision) ? session : null;
            }
            catch (Exception ex) when (ex is IOException || ex is CryptographicException || ex is JsonException || ex is UnauthorizedAccessException) { return null; }
        }
        private T Locked<T>(Func<T> action)
        {
            using (var mutex = new Mutex(false, _mutexName))
            {
                bool owned = false;
                // Waits up to five seconds. An abandoned mutex from a process that exited is taken
                // over as owned, and only an owned mutex is released.
                try { try { owned = mutex.WaitOne(TimeSpan.FromSeconds(5)); } catch (AbandonedMutexException) { owned = true; } if (!owned) throw new IOException("MCP license session is busy. Try again."); return action(); }
                finally { if (owned) mutex.ReleaseMutex(); }
            }
        }
    }
}
