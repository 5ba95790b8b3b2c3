/*
 * Finds tool hosts running on this machine by scanning a directory, the temp folder by default,
 * for JSON connection files and then choosing one of them. ReadConnections keeps a file only if it
 * has a positive pid, a non-blank token and an absolute http loopback base URL, and only if that
 * process is still running. It then removes duplicates by instance id. Select rescans the
 * directory on every call and throws LiveHostUnavailableException when no host matches, or when no
 * id is given and more than one host is found.
 */
using System.Diagnostics;
using System.Text.Json;

namespace CysaFen.Mcp;

public sealed record LiveConnection(string InstanceId, int ProcessId, string BaseUrl, string Token, string ConnectionFile);

public sealed class LiveConnectionDiscovery
{
    private const string Prefix = "cysafen-tool-host-";
    private const string Suffix = ".json";
    private const string LegacyFile = "cysafen-tool-host.json";
    private readonly string _directory;

    public LiveConnectionDiscovery(string? directory = null)
    {
        // A null, empty or whitespace directory falls back to the temp path.
        _directory = string.IsNullOrWhiteSpace(directory) ? Path.GetTempPath() : directory;
    }

    public IReadOnlyList<LiveConnection> ReadConnections()
    {
        var connections = new List<LiveConnection>();
        // A missing directory gives an empty list instead of an exception.
        if (!Directory.Exists(_directory)) return connections;
        IEnumerable<string> files;
        try
        {
            files = Directory.EnumerateFiles(_directory).Where(path =>
            {
                var name = Path.GetFileName(path);
                // Matches names like "cysafen-tool-host-1234.json" and the one fixed legacy name,
                // ignoring case.
                return (name.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase) &&
                        name.EndsWith(Suffix, StringComparison.OrdinalIgnoreCase)) ||
                       string.Equals(name, LegacyFile, StringComparison.OrdinalIgnoreCase);
            });
        }
        catch { return connections; }

        foreach (var file in files)
        {
            // Any failure while reading or parsing one file skips that file only, so one
            // unreadable file does not hide the others.
            try
            {
                using var stream = File.OpenRead(file);
                using var document = JsonDocument.Parse(stream);
                var root = document.RootElement;
                // The pid must be a JSON number that fits an Int32 and is greater than zero.
                if (!root.TryGetProperty("pid", out var pidElement) ||
                    !pidElement.TryGetInt32(out var pid) || pid <= 0)
                {
                    continue;
                }
                if (!root.TryGetProperty("baseUrl", out var baseUrlElement) ||
                    !root.TryGetProperty("token", out var tokenElement))
                {
                    continue;
                }
                var rawBaseUrl = baseUrlElement.GetString()?.Trim();
                var token = tokenElement.GetString();
                if (string.IsNullOrWhiteSpace(rawBaseUrl) || string.IsNullOrWhiteSpace(token)) continue;
                // Only absolute http URLs with a loopback host are kept, so https and remote hosts
                // are rejected.
                if (!Uri.TryCreate(rawBaseUrl, UriKind.Absolute, out var baseUri) ||
                    baseUri.Scheme != Uri.UriSchemeHttp || !IsLoopback(baseUri.Host))
                {
                    continue;
                }
                // Skips files left behind by processes that have exited.
                if (!IsProcessAlive(pid)) continue;
                connections.Add(new LiveConnection(
                    pid.ToString(),
                    pid,
                    baseUri.GetLeftPart(UriPartial.Authority),
                    token,
                    file));
            }
            catch { }
        }
        // When several files name the same pid, for example a legacy file and a prefixed one, only
        // the first in enumeration order is kept.
        return connections
            .GroupBy(connection => connection.InstanceId, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToArray();
    }

    /// <summary>
    /// The requested id is trimmed and compared both to InstanceId and to the pid as text. Because
    /// InstanceId is built from the pid, both checks test the same value.
    /// </summary>
    public LiveConnection Select(string? instanceId)
    {
        var all = ReadConnections();
        var requested = instanceId?.Trim();
        if (!string.IsNullOrWhiteSpace(requested))
        {
            return all.FirstOrDefault(connection =>
                string.Equals(connection.InstanceId, requested, StringComparison.OrdinalIgnoreCase) ||
                connection.ProcessId.ToString() == requested)
                ?? throw new LiveHostUnavailableException(
                    $"CysaFen Excel instance '{requested}' is stale or unavailable.");
        }
        if (all.Count == 0) throw new LiveHostUnavailableException("No CysaFen Excel tool host is available.");
        // With no id and several hosts found, the call fails and lists the ids, so the caller must
        // name excel_instance_id.
        if (all.Count > 1)
        {
            throw new LiveHostUnavailableException(
                "Multiple CysaFen Excel instances are available (" +
                string.Join(", ", all.Select(item => item.InstanceId)) +
                "); provide excel_instance_id.");
        }
        return all[0];
    }

    private static bool IsLoopback(string host) =>
        string.Equals(host, "127.0.0.1", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(host, "::1", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(host, "[::1]", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Any of the caught exceptions from looking up or querying the process counts as not running.
    /// </summary>
    private static bool IsProcessAlive(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return !process.HasExited;
        }
        catch (ArgumentException) { return false; }
        catch (InvalidOperationException) { return false; }
        catch (System.ComponentModel.Win32Exception) { return false; }
    }
}

public sealed class LiveHostUnavailableException : InvalidOperationException
{
    public LiveHostUnavailableException(string message) : base(message){}
    /// <summary>
    /// Gives callers a fixed error code string alongside the message.
    /// </summary>
    public string Code => "live_host_unavailable";
}
