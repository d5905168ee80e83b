/*
 * Drives NetworkManager from start to finish against UpdateServer.Program, which serves files from
 * a per-test folder on a free loopback port. XDG_DATA_HOME points at a temp folder so downloads
 * land in dataDirectory. Dispose restores the variable and removes everything. The status callback
 * collects only error texts, and shutdown only counts calls; the assertions check both against the
 * number of Run calls. A Javaw.exe program records the arguments it was started with into a .args
 * file, and WaitForLines polls that file from the test process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using DreamStarter.Core;
using DreamStarter.Properties;
using Xunit;

namespace DreamStarter.Tests
{
    /// <summary>
    /// Runs NetworkManager as MainWindow does, against the stand-in update server on localhost,
    /// with the data folder (LocalApplicationData, XDG_DATA_HOME under Mono) in a temp folder.
    /// </summary>
    public class NetworkManagerTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own root.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "starter-tests-" + Guid.NewGuid().ToString("N"));
        private readonly string served;
        private readonly string dataDirectory;
        /// <summary>
        /// Saved so Dispose can put back the value from before the test.
        /// </summary>
        private readonly string previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        private HttpListener server;
        private readonly List<string> errors = new List<string>();
        private int shutdowns;

        public NetworkManagerTests()
        {
            served = Path.Combine(root, "served");
            dataDirectory = Path.Combine(root, "data", "ZenteVik");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "data"));
        }

        public void Dispose()
        {
            server?.Close();
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previousDataHome);
            Directory.Delete(root, true);
        }

        private void StartServer(int version)
        {
            // Port 0 lets the system pick a free port; it is read and released so the update
            // server can bind to it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string url = "http://localhost:" + port + "/";
            // The tests pass 1 for a version equal to StarterVersion and 2 to trigger the
            // self-update branch.
            server = UpdateServer.Program.Start(served, url, version);
            // Changed only in memory, so StartAsync reads its config from this server.
            Settings.Default["ConfigUrl"] = url + "config.json";
        }

        private NetworkManager Run()
        {
            var manager = new NetworkManager((text, isError) =>
            {
                if (isError)
                    errors.Add(text);
            }, () => shutdowns++);
            // Blocking on the task is fine here because StartAsync reports failures through the
            // callback instead of throwing.
            manager.StartAsync().Wait();
            return manager;
        }

        private static string[] WaitForLines(string path, int count)
        {
            // The started stand-in writes its arguments from its own process.
            for (int attempt = 0; attempt < 300; attempt++)
            {
                if (File.Exists(path))
                {
                    string[] lines = File.ReadAllLines(path);
                    if (lines.Length >= count)
                        return lines;
                }
                Thread.Sleep(100);
            }
            throw new TimeoutException(path + " did not get " + count + " line(s).");
        }

        private string LauncherStart
        {
            // This is the argument line StartAsync passes to javaw, without the quotes it puts
            // around the jar path.
            get { return "-jar " + Path.Combine(dataDirectory, "launcher.jar"); }
        }

        private string JavawArgs
        {
            // The record that the started javaw.exe writes beside itself inside the unpacked
            // runtime.
            get { return Path.Combine(dataDirectory, "jre", "bin", "javaw.args"); }
        }

        [Fact]
        public void FirstRunFetchesAndStartsLauncherSecondRunDownloadsNothing()
        {
            StartServer(1);
            Run();
            Assert.Empty(errors);
            Assert.Equal(1, shutdowns);
            // One line means the launcher was started exactly once.
            Assert.Equal(new[] { LauncherStart }, WaitForLines(JavawArgs, 1));

            // With the files gone from the server, only the kept ones can serve the second run.
            File.Delete(Path.Combine(served, "jre.zip"));
            File.Delete(Path.Combine(served, "launcher.jar"));
            Run();
            Assert.Empty(errors);
            Assert.Equal(2, shutdowns);
            // The second line shows the kept files were hash-checked and used, and that the record
            // is appended to.
            Assert.Equal(new[] { LauncherStart, LauncherStart }, WaitForLines(JavawArgs, 2));
        }

        [Fact]
        public void LauncherWithWrongChecksumIsAnErrorAndNotKept()
        {
            StartServer(1);
            // Appending changes the file's bytes but not the checksum in the config, so the
            // launcher download fails its hash check.
            File.AppendAllText(Path.Combine(served, "launcher.jar"), "tampered");
            NetworkManager manager = Run();
            Assert.Contains("Контрольная сумма", Assert.Single(errors));
            Assert.Contains("InvalidDataException", File.ReadAllText(manager.LogFilePath));
            Assert.Equal(0, shutdowns);
            // The bad download is gone and javaw never ran, so no record exists.
            Assert.False(File.Exists(Path.Combine(dataDirectory, "launcher.jar")));
            Assert.False(File.Exists(JavawArgs));
        }

        [Fact]
        public void SwitchedOffConfigIsAnError()
        {
            StartServer(1);
            string config = Path.Combine(served, "config.json");
            // The config is changed on disk by text replacement, which relies on the served file
            // being written exactly as "enabled": true.
            File.WriteAllText(config, File.ReadAllText(config).Replace("\"enabled\": true", "\"enabled\": false"));
            Run();
            Assert.Contains("отключён", Assert.Single(errors));
            Assert.Equal(0, shutdowns);
        }

        [Fact]
        public void NewerVersionStartsSelfUpdateUntilCleanupSkipsIt()
        {
            // SkipSelfUpdateForCurrentRun lasts for the process, so this is the one test that sets it.
            Assert.False(SelfUpdater.TryHandleCommandLine(new[] { "--other" }));
            Assert.False(SelfUpdater.SkipSelfUpdateForCurrentRun);

            // The Javaw stand-in plays the new starter and records the arguments it gets.
            Directory.CreateDirectory(served);
            // Javaw.exe is served as the new starter, so it writes its arguments to javaw.args
            // beside the update copy in the temp folder. The file is deleted first so an old
            // record cannot pass the check.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Javaw.exe"),
                Path.Combine(served, "DreamStarter.exe"));
            StartServer(2);
            string update = Path.Combine(Path.GetTempPath(), "DreamStarter-update.exe");
            string updateArgs = Path.Combine(Path.GetTempPath(), "javaw.args");
            File.Delete(updateArgs);
            Run();
            Assert.Empty(errors);
            Assert.Equal(1, shutdowns);
            using (var process = Process.GetCurrentProcess())
                Assert.Equal("--apply-update " + process.MainModule.FileName + " " + process.Id, WaitForLines(updateArgs, 1).Single());
            // The self-update branch returns before Java or the launcher is touched.
            Assert.False(File.Exists(JavawArgs));

            string old = Path.Combine(root, "DreamStarter.exe.old");
            File.WriteAllText(old, "previous starter");
            // The cleanup switch deletes both files and returns false, so the app goes on to a
            // normal run with the skip flag set.
            Assert.False(SelfUpdater.TryHandleCommandLine(new[] { "--cleanup-update", update, old }));
            Assert.False(File.Exists(update));
            Assert.False(File.Exists(old));
            Assert.True(SelfUpdater.SkipSelfUpdateForCurrentRun);

            // The server still reports version 2, and only the skip flag sends this run on to the
            // launcher.
            Run();
            Assert.Empty(errors);
            Assert.Equal(2, shutdowns);
            Assert.Equal(new[] { LauncherStart }, WaitForLines(JavawArgs, 1));
            // The record lies in the shared temp folder, outside root, so Dispose would not remove
            // it.
            File.Delete(updateArgs);
        }
    }
}
