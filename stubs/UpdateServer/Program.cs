// Stand-in for the maker's update server, for runs and tests on this machine. Started as
// UpdateServer <folder> <url> [version], it fills the folder with jre.zip (the Javaw stand-in as
// bin/javaw.exe), a stand-in launcher.jar and config.json built from them, then serves the
// folder's files over HTTP until stopped.
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Threading;

namespace UpdateServer
{
    /// <summary>
    /// Writes jre.zip and launcher.jar before config.json, since the config carries their SHA-256
    /// digests as uppercase hex, and adds starter-path only when DreamStarter.exe is already in the
    /// folder. A background thread then answers each request with the file named by the decoded URL
    /// path, or 404, until closing the listener makes GetContext throw; Main keeps the process
    /// alive meanwhile.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: UpdateServer <folder> <url> [version]");
                Environment.Exit(2);
            }

            using (Start(args[0], args[1], args.Length > 2 ? int.Parse(args[2]) : 1))
            {
                Console.WriteLine("Serving " + Path.GetFullPath(args[0]) + " at " + args[1] + "; Ctrl+C stops it.");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        /// <summary>
        /// Fills the folder and serves it at the url (a prefix ending in '/') on a background
        /// thread until the returned listener is closed.
        /// </summary>
        public static HttpListener Start(string folder, string url, int version)
        {
            Directory.CreateDirectory(folder);
            string jre = Path.Combine(folder, "jre.zip");
            File.Delete(jre);
            using (ZipArchive archive = ZipFile.Open(jre, ZipArchiveMode.Create))
            {
                string javaw = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Javaw.exe");
                archive.CreateEntryFromFile(javaw, "bin/javaw.exe");
            }

            string launcher = Path.Combine(folder, "launcher.jar");
            File.WriteAllText(launcher, "Stand-in launcher: the Javaw stand-in only records that it was started with it.");

            string config = "{\n"
                + "  \"enabled\": true,\n"
                + "  \"version\": " + version + ",\n"
                + "  \"jre-path\": \"jre.zip\",\n"
                + "  \"jre-sha256\": \"" + Sha256(jre) + "\",\n"
                + "  \"launcher-path\": \"launcher.jar\",\n"
                + "  \"launcher-sha256\": \"" + Sha256(launcher) + "\"";
            if (File.Exists(Path.Combine(folder, "DreamStarter.exe")))
                config += ",\n  \"starter-path\": \"DreamStarter.exe\"";
            File.WriteAllText(Path.Combine(folder, "config.json"), config + "\n}\n");

            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            new Thread(() => Serve(listener, folder)) { IsBackground = true }.Start();
            return listener;
        }

        private static void Serve(HttpListener listener, string folder)
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    // The listener was closed.
                    return;
                }

                try
                {
                    string path = Path.Combine(folder, Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/'));
                    if (File.Exists(path))
                    {
                        byte[] body = File.ReadAllBytes(path);
                        context.Response.ContentLength64 = body.Length;
                        context.Response.OutputStream.Write(body, 0, body.Length);
                    }
                    else
                    {
                        context.Response.StatusCode = 404;
                    }
                    context.Response.Close();
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex.Message);
                }
            }
        }

        private static string Sha256(string path)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path))).Replace("-", string.Empty);
        }
    }
}
