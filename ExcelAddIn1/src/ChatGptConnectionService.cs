/*
 * Runs a helper executable with a connect switch and turns the JSON it prints into a
 * ChatGptConnectionStatus. ResolveExecutablePath looks for the executable in an MCP folder beside
 * the add-in assembly first, then under a folder in local application data. Connect returns
 * MissingServer when neither file exists. A launch failure, timeout, exception or unrecognised
 * error code ends as Failed.
 */
namespace ExcelAddIn1
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;
    using System.Text.Json;
    using System.Threading.Tasks;

    internal static class ChatGptConnectionService
    {
        /// <summary>
        /// Exit code 0 with "ok" set to true gives Connected. Otherwise a known "code" string maps
        /// to its own status. Anything else gives Failed, including empty or unparsable output and
        /// a missing "ok" property, because GetProperty throws and the catch below swallows the
        /// exception.
        /// </summary>
        internal static ChatGptConnectionStatus Connect()
        {
            string executablePath = ResolveExecutablePath();
            if (executablePath == null)
            {
                return ChatGptConnectionStatus.MissingServer;
            }

            try
            {
                using (var process = new Process())
                {
                    // UseShellExecute must be false for the output streams to be redirected; the
                    // outcome is read from standard output only, so no window is needed.
                    process.StartInfo = new ProcessStartInfo(executablePath, "--connect-chatgpt")
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true
                    };

                    if (!process.Start())
                    {
                        return ChatGptConnectionStatus.Failed;
                    }

                    // Both streams are drained asynchronously before the wait, so the child cannot
                    // stall on a full pipe buffer while this thread blocks in WaitForExit.
                    Task<string> outputTask = process.StandardOutput.ReadToEndAsync();
                    Task<string> errorTask = process.StandardError.ReadToEndAsync();
                    // Waits at most 45 seconds; on timeout the child is killed and whatever it
                    // printed is ignored.
                    if (!process.WaitForExit(45000))
                    {
                        process.Kill();
                        return ChatGptConnectionStatus.Failed;
                    }

                    // Waits for both readers to reach end of stream so standard output is complete
                    // before it is parsed.
                    Task.WaitAll(outputTask, errorTask);
                    using (JsonDocument document = JsonDocument.Parse(outputTask.Result))
                    {
                        if (process.ExitCode == 0
                            && document.RootElement.GetProperty("ok").GetBoolean())
                        {
                            return ChatGptConnectionStatus.Connected;
                        }

                        // Reached on a non-zero exit code or "ok": false; a code outside the three
                        // cases below falls through to Failed.
                        if (document.RootElement.TryGetProperty("code", out JsonElement code))
                        {
                            switch (code.GetString())
                            {
                                case "license_required":
                                    return ChatGptConnectionStatus.LicenseRequired;
                                case "configuration_invalid":
                                    return ChatGptConnectionStatus.ConfigurationInvalid;
                                case "settings_unavailable":
                                    return ChatGptConnectionStatus.SettingsUnavailable;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return ChatGptConnectionStatus.Failed;
        }

        /// <summary>
        /// Supplies the executing assembly's CodeBase and a product folder under local application
        /// data to the overload below.
        /// </summary>
        internal static string ResolveExecutablePath()
        {
            return ResolveExecutablePath(
                Assembly.GetExecutingAssembly().CodeBase,
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "CysaFen"));
        }

        internal static string ResolveExecutablePath(string originalCodeBase, string installedDirectory)
        {
            if (Uri.TryCreate(originalCodeBase, UriKind.Absolute, out Uri uri) && uri.IsFile)
            {
                string directory = Path.GetDirectoryName(uri.LocalPath);
                if (!String.IsNullOrWhiteSpace(directory))
                {
                    string relative = Path.Combine(directory, "MCP", "CysaFen.Mcp.exe");
                    if (File.Exists(relative))
                    {
                        return relative;
                    }
                }
            }

            // Second and last candidate; a null result is what makes Connect report MissingServer.
            string installed = Path.Combine(installedDirectory, "MCP", "CysaFen.Mcp.exe");
            return File.Exists(installed) ? installed : null;
        }
    }
}
