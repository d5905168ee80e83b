/*
 * Carries out a self-update in two processes, using command-line flags. A process started with the
 * arguments from BuildApplyArguments first waits for the given parent process to exit. It then
 * copies its own executable over the target through a .new file, keeping the old target as a .old
 * backup. Finally it starts the target with the cleanup flag. That cleanup run deletes the helper
 * executable and the backup, then continues with normal startup. On any failure the helper
 * restarts the existing starter and shows an ErrorWindow.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using DreamStarter.UI;

namespace DreamStarter.Core
{
    internal static class SelfUpdater
    {
        private const string ApplyUpdateArgument = "--apply-update";
        private const string CleanupUpdateArgument = "--cleanup-update";
        private const int ParentExitTimeoutMs = 30000;

        /// <summary>
        /// Set only in a run started with the cleanup flag, which marks the run right after an
        /// update was applied.
        /// </summary>
        public static bool SkipSelfUpdateForCurrentRun { get; private set; }

        /// <summary>
        /// Only args[0] is matched, ignoring case. Returns true only for the apply flag, which
        /// tells App to shut down. The cleanup flag returns false so startup continues.
        /// </summary>
        public static bool TryHandleCommandLine(string[] args)
        {
            if (args == null || args.Length == 0)
                return false;

            if (string.Equals(args[0], CleanupUpdateArgument, StringComparison.OrdinalIgnoreCase))
            {
                SkipSelfUpdateForCurrentRun = true;
                // Each remaining argument is a path. Deletion retries because the helper that
                // launched this run may still be running from its executable.
                for (int i = 1; i < args.Length; i++)
                    TryDeleteWithRetries(args[i]);
                return false;
            }

            if (!string.Equals(args[0], ApplyUpdateArgument, StringComparison.OrdinalIgnoreCase))
                return false;

            ApplyUpdate(args);
            return true;
        }

        public static string BuildApplyArguments(string targetPath, int parentProcessId)
        {
            // For example, target C:\S\starter.exe and pid 42 give: --apply-update
            // "C:\S\starter.exe" 42. These parse into the three args that ApplyUpdate checks for.
            return ApplyUpdateArgument + " " + Quote(targetPath) + " " + parentProcessId;
        }

        private static void ApplyUpdate(string[] args)
        {
            string targetPath = null;
            try
            {
                if (args.Length != 3)
                    throw new ArgumentException("Некорректные параметры самообновления.");

                // targetPath is set before the pid is parsed, so the catch block can still restart
                // the existing starter when a later step fails.
                targetPath = Path.GetFullPath(args[1]);
                if (!int.TryParse(args[2], out int parentProcessId))
                    throw new ArgumentException("Некорректный идентификатор процесса.");

                string currentPath = GetCurrentExecutablePath();
                // Replacing the target while the parent process still runs from it could fail
                // because the file is locked.
                WaitForParentExit(parentProcessId);

                string directory = Path.GetDirectoryName(targetPath);
                if (string.IsNullOrEmpty(directory))
                    throw new InvalidOperationException("Не удалось определить папку стартера.");

                Directory.CreateDirectory(directory);

                // For example, starter.exe is staged as starter.exe.new and backed up as
                // starter.exe.old.
                string newPath = targetPath + ".new";
                string oldPath = targetPath + ".old";
                TryDelete(newPath);
                TryDelete(oldPath);

                File.Copy(currentPath, newPath, overwrite: true);
                // Throws if the copy is not a valid .NET assembly, which aborts the update before
                // the target is touched.
                AssemblyName.GetAssemblyName(newPath);

                // File.Replace needs an existing destination, so a plain move is used when there
                // is no target yet.
                if (File.Exists(targetPath))
                    File.Replace(newPath, targetPath, oldPath, true);
                else
                    File.Move(newPath, targetPath);

                // The new starter receives the helper's own path because a running executable
                // cannot delete itself.
                Process.Start(new ProcessStartInfo
                {
                    FileName = targetPath,
                    Arguments = CleanupUpdateArgument + " " + Quote(currentPath) + " " + Quote(oldPath),
                    WorkingDirectory = directory,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                // If the failure happened before targetPath was resolved, it is null and nothing
                // is restarted.
                TryRestartExistingStarter(targetPath);
                new ErrorWindow("Не удалось установить обновление стартера.\n\n" + ex.Message,
                    ErrorLog.Write(ex.ToString())).ShowDialog();
            }
        }

        private static void WaitForParentExit(int processId)
        {
            try
            {
                using (var parent = Process.GetProcessById(processId))
                {
                    // A timeout aborts the update. An ArgumentException from GetProcessById means
                    // the parent is already gone, which counts as exited.
                    if (!parent.WaitForExit(ParentExitTimeoutMs))
                        throw new TimeoutException("Старый процесс стартера не завершился вовремя.");
                }
            }
            catch (ArgumentException)
            {
            }
        }

        private static void TryRestartExistingStarter(string targetPath)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(targetPath) && File.Exists(targetPath))
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = targetPath,
                        WorkingDirectory = Path.GetDirectoryName(targetPath),
                        UseShellExecute = true
                    });
                }
            }
            catch
            {
            }
        }

        internal static string GetCurrentExecutablePath()
        {
            using (var process = Process.GetCurrentProcess())
                return process.MainModule.FileName;
        }

        private static void TryDeleteWithRetries(string path)
        {
            // Makes up to 20 attempts 100 ms apart, about two seconds in all, then gives up
            // silently.
            for (int attempt = 0; attempt < 20; attempt++)
            {
                if (TryDelete(path))
                    return;
                Thread.Sleep(100);
            }
        }

        private static bool TryDelete(string path)
        {
            try
            {
                // A blank or missing path counts as success; only a thrown exception returns
                // false.
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                    File.Delete(path);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static string Quote(string value)
        {
            // A null value becomes an empty quoted argument. Inner quotes are escaped with
            // backslashes.
            if (value == null)
                return "\"\"";
            return "\"" + value.Replace("\"", "\\\"") + "\"";
        }
    }
}
