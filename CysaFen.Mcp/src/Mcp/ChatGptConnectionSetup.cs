/*
 * Registers the running executable as a local MCP server entry in a TOML settings file, but only
 * after launching it and confirming over line-delimited JSON-RPC on standard input and output that
 * it answers as "cysafen" and reports healthy. RunAsync drives the sequence under a 30-second
 * limit: probe first, then resolve the settings path from an environment variable or the user
 * profile, then Configure. Configure holds a lock file in the settings folder, decodes the
 * existing file strictly as UTF-8, and lets UpdateConfiguration rewrite the entry through the
 * Tomlyn model. It then swaps the result in through a temporary file, keeping a backup when a file
 * already existed. The outcome is printed as one JSON line on standard output, with exit code 0 or
 * 1.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Tomlyn;
using Tomlyn.Model;

namespace CysaFen.Mcp;

internal static class ChatGptConnectionSetup
{
    /// <summary>
    /// Returns 0 on success and 1 on any exception; the failure line carries only a coarse code,
    /// and only the exception's type name goes to standard error.
    /// </summary>
    internal static async Task<int> RunAsync()
    {
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            var executable = Environment.ProcessPath
                ?? throw new FileNotFoundException();
            await ProbeAsync(executable, timeout.Token).ConfigureAwait(false);
            // The probe may finish just as the timer fires; this check stops settings from being
            // written after the deadline, since Configure itself takes no token.
            timeout.Token.ThrowIfCancellationRequested();
            var configurationPath = GetConfigurationPath(
                Environment.GetEnvironmentVariable("CODEX_HOME"),
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
            var result = Configure(configurationPath, executable);
            Console.WriteLine(JsonSerializer.Serialize(new { ok = true, changed = result.Changed }));
            return 0;
        }
        catch (Exception exception)
        {
            // A relative settings folder or unparsable TOML both raise InvalidDataException and
            // map to "configuration_invalid"; a missing file, a concurrent edit or a timeout all
            // fall through to "setup_failed".
            var code = exception switch
            {
                InvalidDataException => "configuration_invalid",
                UnauthorizedAccessException => "settings_unavailable",
                _ => "setup_failed"
            };
            Console.Error.WriteLine($"ChatGPT connection setup: {exception.GetType().Name}");
            Console.WriteLine(JsonSerializer.Serialize(new { ok = false, code }));
            return 1;
        }
    }

    /// <summary>
    /// Example: with clientHome null and userProfile "/home/u", the result is
    /// "/home/u/.codex/config.toml". A relative clientHome such as "settings" throws, and so does
    /// an empty userProfile, because ".codex" alone is relative.
    /// </summary>
    internal static string GetConfigurationPath(string? clientHome, string userProfile)
    {
        var directory = string.IsNullOrWhiteSpace(clientHome)
            ? Path.Combine(userProfile, ".codex")
            : clientHome;
        if (!Path.IsPathFullyQualified(directory))
        {
            throw new InvalidDataException("The ChatGPT settings folder must be an absolute path.");
        }

        return Path.Combine(directory, "config.toml");
    }

    /// <summary>
    /// Returns Changed=false and no backup when the rewrite leaves the text identical; otherwise it
    /// returns Changed=true plus the backup path, which is null when the file was newly created.
    /// </summary>
    internal static ChatGptSetupResult Configure(string configurationPath, string executable)
    {
        if (!File.Exists(executable))
        {
            throw new FileNotFoundException("The CysaFen MCP server is missing.");
        }
        var directory = Path.GetDirectoryName(Path.GetFullPath(configurationPath))
            ?? throw new DirectoryNotFoundException();
        Directory.CreateDirectory(directory);
        // The lock file is opened with FileShare.None, so a second concurrent setup cannot open it
        // while this one holds it; DeleteOnClose removes it when the using scope ends.
        using var setupLock = new FileStream(
            Path.Combine(directory, ".cysafen-connect.lock"),
            FileMode.OpenOrCreate,
            FileAccess.ReadWrite,
            FileShare.None,
            bufferSize: 1,
            FileOptions.DeleteOnClose);
        var exists = File.Exists(configurationPath);
        var originalBytes = exists ? File.ReadAllBytes(configurationPath) : [];
        // Anything over 4 MiB (4,194,304 bytes) is rejected before decoding.
        if (originalBytes.Length > 4 * 1024 * 1024)
        {
            throw new InvalidDataException("ChatGPT settings are too large.");
        }
        string original;
        try
        {
            // The strict decoder rejects invalid byte sequences, and a leading BOM is trimmed; the
            // rewritten file is saved without a BOM.
            original = new UTF8Encoding(false, throwOnInvalidBytes: true)
                .GetString(originalBytes)
                .TrimStart('\uFEFF');
        }
        catch (DecoderFallbackException)
        {
            throw new InvalidDataException("ChatGPT settings must use UTF-8.");
        }
        var updated = UpdateConfiguration(original, executable);
        if (updated == original)
        {
            return new ChatGptSetupResult(false, null);
        }

        // The temporary file sits in the same folder as the settings file, so the later replace or
        // move stays within one directory.
        var temporaryPath = Path.Combine(directory,
            $"config.cysafen-{Guid.NewGuid():N}.tmp");
        try
        {
            File.WriteAllText(temporaryPath, updated,
                new UTF8Encoding(false));
            // The file is re-read just before the swap: if it has appeared, vanished or changed
            // bytes since it was parsed, the update is abandoned rather than overwriting another
            // writer's edit.
            if (File.Exists(configurationPath) != exists ||
                (exists && !originalBytes.SequenceEqual(File.ReadAllBytes(configurationPath))))
            {
                throw new IOException("ChatGPT settings changed during setup. Try again.");
            }
            string? backupPath = null;
            if (exists)
            {
                backupPath = configurationPath + ".cysafen-" + Guid.NewGuid().ToString("N") + ".bak";
                // Each run gets a fresh backup name, so earlier backups are never overwritten.
                File.Replace(temporaryPath, configurationPath, backupPath);
            }
            else
            {
                // File.Move without overwrite throws if a settings file has appeared in the
                // meantime.
                File.Move(temporaryPath, configurationPath);
            }
            return new ChatGptSetupResult(true, backupPath);
        }
        finally
        {
            // After a successful replace or move the temporary path is gone, so this removes it
            // only after a failure.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    /// <summary>
    /// Keys that describe a remote connection; the presence of any of them forces a rewrite, and
    /// all of them are removed from the entry.
    /// </summary>
    private static readonly string[] HttpSettings =
    [
        "url", "bearer_token_env_var", "http_headers", "env_http_headers",
        "http_headers_helper", "auth"
    ];

    /// <summary>
    /// Returns the input text itself when the entry already matches, which is what lets Configure
    /// detect "no change" by string comparison; otherwise it returns the whole model serialised
    /// again.
    /// </summary>
    private static string UpdateConfiguration(string text, string executable)
    {
        var document = Toml.Parse(text, sourcePath: null, options: TomlParserOptions.ParseAndValidate);
        if (document.HasErrors)
        {
            throw new InvalidDataException("ChatGPT settings could not be parsed.");
        }
        var model = Toml.ToModel(document);
        if (!model.TryGetValue("mcp_servers", out var serversValue))
        {
            // The new table is stored in the model, so entries added to it later appear in the
            // serialised output.
            model["mcp_servers"] = serversValue = new TomlTable();
        }
        if (serversValue is not TomlTable servers)
        {
            throw new InvalidDataException("MCP settings must be a table.");
        }

        // Server names are matched case-insensitively so an existing "CysaFen" entry is reused
        // under its own spelling; more than one such entry is ambiguous and rejected.
        var matches = servers.Keys.Where(name =>
            name.Equals("cysafen", StringComparison.OrdinalIgnoreCase)).ToArray();
        if (matches.Length > 1)
        {
            throw new InvalidDataException("Several CysaFen connections exist.");
        }
        // Example: an existing key "CysaFen" is reused with that spelling; with no match, the key
        // "cysafen" is created.
        var serverName = matches.SingleOrDefault() ?? "cysafen";
        if (!servers.TryGetValue(serverName, out var serverValue))
        {
            servers[serverName] = serverValue = new TomlTable();
        }
        if (serverValue is not TomlTable server)
        {
            throw new InvalidDataException("The CysaFen connection must be a table.");
        }

        // Example: "C:\Tools\srv.exe" becomes the command "C:/Tools/srv.exe" with cwd "C:/Tools".
        var command = Path.GetFullPath(executable).Replace('\\', '/');
        var workingDirectory = Path.GetDirectoryName(command)!.Replace('\\', '/');
        // Skipping the rewrite needs every managed field to already hold its target value, an
        // empty args array, a timeout with any value, and no remote keys; a single difference
        // rewrites the whole entry.
        if (server.TryGetValue("command", out var existingCommand) &&
            Equals(existingCommand, command) &&
            server.TryGetValue("cwd", out var existingDirectory) &&
            Equals(existingDirectory, workingDirectory) &&
            server.TryGetValue("enabled", out var enabled) &&
            Equals(enabled, true) &&
            server.TryGetValue("args", out var arguments) &&
            arguments is TomlArray { Count: 0 } &&
            server.ContainsKey("tool_timeout_sec") &&
            !HttpSettings.Any(server.ContainsKey))
        {
            return text;
        }
        foreach (var setting in HttpSettings)
        {
            server.Remove(setting);
        }
        server["command"] = command;
        server["cwd"] = workingDirectory;
        server["args"] = new TomlArray();
        server["enabled"] = true;
        // An existing timeout is kept; only a missing one gets the 120-second default, written as
        // a long to match the model's integer type.
        if (!server.ContainsKey("tool_timeout_sec"))
        {
            server["tool_timeout_sec"] = 120L;
        }
        var updated = Toml.FromModel(model);
        // The serialised text is parsed again, so output that is not valid TOML never reaches
        // disk.
        if (Toml.Parse(updated, sourcePath: null, options: TomlParserOptions.ParseAndValidate).HasErrors)
        {
            throw new InvalidDataException("Updated ChatGPT settings are invalid.");
        }
        return updated;
    }

    /// <summary>
    /// Any missing property in a reply makes GetProperty throw, and RunAsync reports that as a
    /// setup failure like any other exception.
    /// </summary>
    internal static async Task ProbeAsync(string executable, CancellationToken cancellationToken)
    {
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo(executable)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(executable))!,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            }
        };
        if (!process.Start())
        {
            throw new IOException("The CysaFen server could not start.");
        }
        // Standard error is drained concurrently, so a chatty server cannot stall on a full pipe
        // while responses are awaited.
        var errors = process.StandardError.ReadToEndAsync(cancellationToken);
        try
        {
            await Send(1, "initialize", new
            {
                protocolVersion = "2025-03-26",
                capabilities = new { },
                clientInfo = new { name = "cysafen-connection-setup", version = "1.0" }
            });
            using (var initialized = await Receive(1))
            {
                if (initialized.RootElement.GetProperty("result").GetProperty("serverInfo")
                    .GetProperty("name").GetString() != "cysafen")
                {
                    throw new InvalidOperationException("Unexpected MCP server.");
                }
            }
            // This notification has no id, so no response is read for it.
            await process.StandardInput.WriteLineAsync("{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}");
            await Send(2, "tools/call", new { name = "cysafen_health", arguments = new { } });
            using (var health = await Receive(2))
            {
                var result = health.RootElement.GetProperty("result");
                if (result.TryGetProperty("isError", out var isError) && isError.GetBoolean())
                {
                    throw new InvalidOperationException("CysaFen health check failed.");
                }
                var text = result.GetProperty("content")[0].GetProperty("text").GetString();
                using var status = JsonDocument.Parse(text!);
                if (!status.RootElement.GetProperty("ok").GetBoolean() ||
                    status.RootElement.GetProperty("service").GetString() != "cysafen")
                {
                    throw new InvalidOperationException("CysaFen health check failed.");
                }
            }
        }
        finally
        {
            // The server runs only for this check and is killed whether the probe passed or
            // failed; the wait takes no token, so cleanup finishes even after the deadline.
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
            }
            await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
            try
            {
                // Awaiting the stderr read surfaces its failures, while cancellation caused by the
                // deadline is ignored.
                await errors.ConfigureAwait(false);
            }
            catch (OperationCanceledException) { }
        }

        // Each request is written as one JSON line and flushed at once; cancellation is checked
        // first because the write call here takes no token.
        async Task Send(int id, string method, object parameters)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await process.StandardInput.WriteLineAsync(JsonSerializer.Serialize(new
            {
                jsonrpc = "2.0",
                id,
                method,
                @params = parameters
            }));
            await process.StandardInput.FlushAsync(cancellationToken);
        }

        // Reads lines until one carries an integer id equal to the expected one. Example: while
        // waiting for id 2, a notification without an id or a late reply with id 1 is disposed and
        // skipped. A non-JSON line makes JsonDocument.Parse throw, and end of stream raises
        // IOException.
        async Task<JsonDocument> Receive(int id)
        {
            while (true)
            {
                var line = await process.StandardOutput.ReadLineAsync(cancellationToken) ??
                    throw new IOException("The CysaFen server stopped before responding.");
                var document = JsonDocument.Parse(line);
                if (document.RootElement.TryGetProperty("id", out var received) &&
                    received.TryGetInt32(out var messageId) && messageId == id)
                {
                    return document;
                }
                document.Dispose();
            }
        }
    }
}
