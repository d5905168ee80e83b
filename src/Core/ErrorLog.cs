/*
 * Saves error details to a new, uniquely named log file and returns its path. If writing fails, it
 * returns null. The local application data folder is tried first and the temp folder second. The
 * returned path is what callers hand to ErrorWindow.
 */
using System;
using System.IO;
using System.Text;

namespace DreamStarter.Core
{
    internal static class ErrorLog
    {
        public static string Write(string details)
        {
            // An empty root or any exception moves on to the next location, so this method never
            // throws.
            foreach (bool useTempDirectory in new[] { false, true })
            {
                try
                {
                    string root = useTempDirectory
                        ? Path.GetTempPath()
                        : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    if (string.IsNullOrWhiteSpace(root))
                        continue;

                    string directory = Path.Combine(root, "ZenteVik", "starter-logs");
                    Directory.CreateDirectory(directory);
                    // The timestamp goes down to milliseconds, and eight hex characters of a new
                    // GUID are added, so two writes in the same millisecond still get different
                    // names.
                    string path = Path.Combine(
                        directory,
                        "error-" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss-fff") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".log");
                    File.WriteAllText(path, DateTime.Now.ToString("O") + Environment.NewLine + details, Encoding.UTF8);
                    return path;
                }
                catch
                {
                }
            }

            return null;
        }
    }
}
