/*
 * Runs one start of the starter inside StartAsync: it downloads and parses the JSON config from
 * Settings.Default.ConfigUrl and resolves every other path relative to that config URI. It then
 * either hands over to a newer starter copy or, through EnsureFileAsync and ComputeSha256, keeps
 * hash-checked copies of the Java archive and the launcher in a per-user data folder, unpacks Java
 * when needed and starts the launcher with javaw. The local variable step is moved forward before
 * each phase, so the single catch at the end can name the phase that failed. The status callback
 * gets progress texts, and one error text on failure. shutdown is called only after a child
 * process has been started.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading.Tasks;
using DreamStarter.Properties;

namespace DreamStarter.Core
{
    /// <summary>
    /// Reads the starter config from the update server, updates the starter itself when the
    /// config names a newer version, otherwise fetches and checks the Java runtime and the
    /// launcher and starts the launcher.
    /// </summary>
    internal class NetworkManager
    {
        /// <summary>
        /// A config Version above this value (for example 2 &gt; 1) sends StartAsync into the
        /// self-update branch.
        /// </summary>
        private const int StarterVersion = 1;

        /// <summary>
        /// The bool is false for every progress message and true only for the one message sent from
        /// the catch block.
        /// </summary>
        private readonly Action<string, bool> status;
        /// <summary>
        /// Called at most once per StartAsync, and only after StartProcess returned, so the caller
        /// closes only when another process has taken over.
        /// </summary>
        private readonly Action shutdown;

        public NetworkManager(Action<string, bool> status, Action shutdown)
        {
            this.status = status;
            this.shutdown = shutdown;
        }

        /// <summary>
        /// Set only in the catch block, so it stays null after a run that succeeded.
        /// </summary>
        public string LogFilePath { get; private set; }

        /// <summary>
        /// Never throws: a failure is logged and reported through the status callback with
        /// isError true, and shutdown is not called.
        /// </summary>
        public async Task StartAsync()
        {
            // Names the step in the error message, so the user sees what failed.
            string step = "Не удалось загрузить настройки стартера";
            try
            {
                status("Загрузка настроек...", false);
                var configUri = new Uri(Settings.Default.ConfigUrl);
                StarterConfig config;
                // The whole response is read into memory first; malformed JSON throws from
                // ReadObject and is reported under the first step text.
                using (var client = new WebClient())
                using (var stream = new MemoryStream(await client.DownloadDataTaskAsync(configUri).ConfigureAwait(false)))
                    config = (StarterConfig)new DataContractJsonSerializer(typeof(StarterConfig)).ReadObject(stream);

                // Checked before the version, so a disabled config stops the self-update as well.
                if (!config.Enabled)
                {
                    step = "Стартер временно отключён";
                    throw new InvalidOperationException("Попробуйте запустить его позже.");
                }

                // The skip flag lets a run that just finished an update reach the launcher even
                // while the server still reports the newer version.
                if (config.Version > StarterVersion && !SelfUpdater.SkipSelfUpdateForCurrentRun)
                {
                    step = "Не удалось обновить стартер";
                    status("Обновление стартера...", false);
                    // The downloaded copy replaces the running exe once this process has exited.
                    string updatePath = Path.Combine(Path.GetTempPath(), "DreamStarter-update.exe");
                    using (var client = new WebClient())
                        await client.DownloadFileTaskAsync(new Uri(configUri, config.StarterPath), updatePath).ConfigureAwait(false);
                    // The new copy gets this executable's path and process id, so it can wait for
                    // this process to exit before replacing the file.
                    using (var process = Process.GetCurrentProcess())
                        StartProcess(updatePath, SelfUpdater.BuildApplyArguments(SelfUpdater.GetCurrentExecutablePath(), process.Id), Path.GetTempPath());
                    // Returns without starting the launcher; the updated starter does that on its
                    // next run.
                    shutdown();
                    return;
                }

                string dataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenteVik");
                // Must exist before EnsureFileAsync downloads into it; it is a no-op when the
                // folder already exists.
                Directory.CreateDirectory(dataDirectory);

                step = "Не удалось загрузить Java";
                status("Проверка Java...", false);
                var jreUri = new Uri(configUri, config.JrePath);
                // The archive keeps its server file name, so the next run finds it and can skip
                // the download if the hash still matches.
                string jreArchive = Path.Combine(dataDirectory, Path.GetFileName(jreUri.LocalPath));
                // Whether a fresh archive arrived decides below whether Java is unpacked again.
                bool jreDownloaded = await EnsureFileAsync(jreUri, jreArchive, config.JreSha256).ConfigureAwait(false);

                step = "Не удалось загрузить лаунчер";
                status("Проверка лаунчера...", false);
                bool is64Bit = Environment.Is64BitOperatingSystem;
                // The path and its checksum are chosen together, also in the fallback below, so a
                // file is never checked against the other variant's hash.
                string launcherPath = is64Bit ? config.LauncherPathX64 : config.LauncherPathX32;
                string launcherSha256 = is64Bit ? config.LauncherSha256X64 : config.LauncherSha256X32;
                if (string.IsNullOrWhiteSpace(launcherPath))
                {
                    launcherPath = config.LauncherPath;
                    launcherSha256 = config.LauncherSha256;
                }
                var launcherUri = new Uri(configUri, launcherPath);
                string launcherFile = Path.Combine(dataDirectory, Path.GetFileName(launcherUri.LocalPath));
                await EnsureFileAsync(launcherUri, launcherFile, launcherSha256).ConfigureAwait(false);

                step = "Не удалось распаковать Java";
                string jreDirectory = Path.Combine(dataDirectory, "jre");
                string javaw = Path.Combine(jreDirectory, "bin", "javaw.exe");
                // A kept archive with javaw.exe already present is not unpacked again; a new
                // archive or a missing javaw.exe forces a full re-extract.
                if (jreDownloaded || !File.Exists(javaw))
                {
                    status("Распаковка Java...", false);
                    // ExtractToDirectory refuses to overwrite existing files, so the old runtime
                    // is removed first.
                    if (Directory.Exists(jreDirectory))
                        Directory.Delete(jreDirectory, true);
                    ZipFile.ExtractToDirectory(jreArchive, jreDirectory);
                }

                step = "Не удалось запустить лаунчер";
                status("Запуск лаунчера...", false);
                // The quotes keep a launcher path that contains spaces as one argument.
                StartProcess(javaw, "-jar \"" + launcherFile + "\"", dataDirectory);
                shutdown();
            }
            catch (Exception ex)
            {
                // The log gets the full exception with its stack trace, while the user sees only
                // the step and the exception message.
                LogFilePath = ErrorLog.Write(step + Environment.NewLine + ex);
                status(step + ".\n\n" + ex.Message, true);
            }
        }

        /// <summary>
        /// Returns true when the file had to be downloaded. A download whose SHA-256 differs from
        /// the expected one is deleted before the error is thrown.
        /// </summary>
        private static async Task<bool> EnsureFileAsync(Uri uri, string path, string expectedSha256)
        {
            // The comparison ignores case because ComputeSha256 returns upper-case hex. A kept
            // file with the right hash costs no network request.
            if (File.Exists(path) && string.Equals(ComputeSha256(path), expectedSha256, StringComparison.OrdinalIgnoreCase))
                return false;

            // A kept file whose hash no longer matches is downloaded again over itself.
            using (var client = new WebClient())
                await client.DownloadFileTaskAsync(uri, path).ConfigureAwait(false);

            if (!string.Equals(ComputeSha256(path), expectedSha256, StringComparison.OrdinalIgnoreCase))
            {
                // Removing the bad file means the next run downloads it again rather than finding
                // a file already in place.
                File.Delete(path);
                throw new InvalidDataException("Контрольная сумма файла " + Path.GetFileName(path) + " не совпадает.");
            }
            return true;
        }

        private static string ComputeSha256(string path)
        {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty);
        }

        private static void StartProcess(string fileName, string arguments, string workingDirectory)
        {
            // Without the shell, FileName is run directly and WorkingDirectory applies. The
            // Process handle is disposed at once, because the starter never waits for the child;
            // ?. covers a null return.
            Process.Start(new ProcessStartInfo
            {
                FileName = fileName,
                Arguments = arguments,
                WorkingDirectory = workingDirectory,
                UseShellExecute = false
            })?.Dispose();
        }
    }
}
