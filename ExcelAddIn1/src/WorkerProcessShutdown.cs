/*
 * Ends an external worker process and, on Windows, its child processes too, then releases the
 * Process object. The single method tries taskkill on the worker's PID first. If that did not
 * report success, it kills only the given process. It then waits briefly for exit and closes and
 * disposes the object. Every step swallows its own exceptions, so one failing step does not stop
 * the later ones.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace ExcelAddIn1
{
    /// <summary>
    /// 终止外部工人进程及其子进程。
    /// </summary>
    internal static class WorkerProcessShutdown
    {
        /// <summary>
        /// 先用 taskkill /T /F 按树终止工人，再回退到直接 Kill 进程。
        /// </summary>
        public static void TryKillProcessTree(Process process)
        {
            if (process == null)
            {
                return;
            }

            // pid stays 0 if reading Id throws, and that skips the taskkill branch.
            var pid = 0;
            try
            {
                pid = process.Id;
            }
            catch
            {
            }

            var treeKilled = false;
            if (pid > 0 && Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                try
                {
                    // Prefers taskkill.exe in the System folder and otherwise relies on the
                    // executable search path.
                    var taskkillPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "taskkill.exe");
                    if (!File.Exists(taskkillPath))
                    {
                        taskkillPath = "taskkill.exe";
                    }

                    // /T includes the child processes and /F forces termination.
                    var psi = new ProcessStartInfo
                    {
                        FileName = taskkillPath,
                        Arguments = string.Format("/PID {0} /T /F", pid),
                        CreateNoWindow = true,
                        UseShellExecute = false,
                        WindowStyle = ProcessWindowStyle.Hidden
                    };
                    using (var kill = new Process { StartInfo = psi })
                    {
                        kill.Start();
                        kill.WaitForExit(10000);
                        // Only exit code 0 counts as success. If taskkill is still running after
                        // the 10-second wait, reading ExitCode throws and treeKilled stays false.
                        treeKilled = kill.ExitCode == 0;
                    }
                }
                catch
                {
                }
            }

            if (!treeKilled)
            {
                try
                {
                    if (!process.HasExited)
                    {
                        // This fallback ends only this process, not its children.
                        process.Kill();
                    }
                }
                catch
                {
                }
            }

            try
            {
                // Waits up to 5 seconds for the worker to exit.
                process.WaitForExit(Math.Min(5000, 5000));
            }
            catch
            {
            }

            try
            {
                // After Close and Dispose the caller must not use process again.
                process.Close();
            }
            catch
            {
            }

            try
            {
                process.Dispose();
            }
            catch
            {
            }
        }
    }
}
