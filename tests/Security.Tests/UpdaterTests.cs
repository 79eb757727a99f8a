/*
 * Each fact gets a new instance, which starts the update server script on a fresh temp feed folder
 * and port 8767 and kills it on Dispose. A test copies the built updater into its own temp folder,
 * optionally seeding the update record. It starts the updater with the feed URL in
 * AUTOUPD_UPDATE_URL and waits for launched.txt to show that the launcher ran. It then waits for
 * the closing question window, kills the process and checks which versions the record lists.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Runs autoUpd.exe as a user starts it (by its full path, under Mono and Xvfb) against the stand-in
    /// update server, reads what it installed, then ends it at the closing question.
    /// </summary>
    public class UpdaterTests : IDisposable
    {
        private const int Port = 8767;
        /// <summary>AppErrorReporter.UpdateInfoFileName of the updater.</summary>
        private const string Record = "UPDATE_INFO_PLACEHOLDER.xml";
        /// <summary>
        /// A unique folder per instance keeps the feed and server.pid of one test apart from the
        /// others.
        /// </summary>
        private readonly string feed = Path.Combine(Path.GetTempPath(), "security-feed-" + Guid.NewGuid().ToString("N"));

        public UpdaterTests()
        {
            TestEnv.Run("bash", "stubs/update-server/serve.sh " + feed + " " + Port);
        }

        public void Dispose()
        {
            // serve.sh leaves the server's process id in server.pid inside the feed folder, and
            // that id is what gets killed.
            TestEnv.Run("bash", "-c \"kill $(cat " + feed + "/server.pid)\"");
        }

        private static string InstallUpdater(string record)
        {
            // The updater build sits beside the tests: for example
            // ".../tests/Security.Tests/bin/Debug/" becomes ".../001_part/bin/Debug/", and every
            // file there is copied.
            string build = AppDomain.CurrentDomain.BaseDirectory.Replace(Path.Combine("tests", "Security.Tests"), "001_part");
            string dir = Path.Combine(Path.GetTempPath(), "security-app-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            foreach (string file in Directory.GetFiles(build))
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            // Passing null leaves the folder with no record, so the updater starts with no
            // installed versions listed.
            if (record != null)
                File.WriteAllText(Path.Combine(dir, Record), record);
            return dir;
        }

        private static void RunUntilLaunched(string dir, int port = Port)
        {
            // The working directory is the temp folder, not dir, so the updater has to find its
            // files from its own path.
            var start = new ProcessStartInfo("mono", Path.Combine(dir, "autoUpd.exe")) { UseShellExecute = false, WorkingDirectory = Path.GetTempPath() };
            start.EnvironmentVariables["AUTOUPD_UPDATE_URL"] = "http://127.0.0.1:" + port + "/update.xml";
            using (Process updater = Process.Start(start))
            {
                // Waits up to 600 × 100 ms = 60 s for the launcher's marker; the assertion after
                // the process is killed reports whether it came.
                for (int i = 0; i < 600 && !File.Exists(Path.Combine(dir, "launched.txt")); i++)
                    Thread.Sleep(100);
                // On its way out the updater asks "Прервать обновление ПО ?" in a window titled "Внимание!".
                string windows = "";
                // Polls for up to about 10 s; titles are matched with their quotes because
                // xwininfo prints them quoted.
                for (int i = 0; i < 100 && !windows.Contains("\"Внимание!\""); i++, Thread.Sleep(100))
                    windows = Windows();
                updater.Kill();
                Assert.Contains("\"Внимание!\"", windows);
                // An error window open at the same moment fails the test.
                Assert.DoesNotContain("\"Ошибка\"", windows);
            }
            Assert.True(File.Exists(Path.Combine(dir, "launched.txt")), "the launcher was not started");
        }

        /// <summary>The windows on the display with their titles, as xwininfo lists them.</summary>
        private static string Windows()
        {
            // Runs under a UTF-8 locale, which matches the UTF-8 decoding Run sets for output, so
            // the Cyrillic titles can be matched.
            return TestEnv.Run("env", "LC_ALL=C.UTF-8 xwininfo -root -children");
        }

        private static string[] Recorded(string dir)
        {
            // Every number element at any depth, in document order.
            return XDocument.Load(Path.Combine(dir, Record)).Descendants("number").Select(n => n.Value).ToArray();
        }

        [Fact]
        public void WithoutARecordEveryVersionIsInstalled()
        {
            string dir = InstallUpdater(null);
            RunUntilLaunched(dir);
            // With no record both versions are fetched, the first readme holds its version, and no
            // downloaded zip is left behind.
            Assert.Equal("1.0.0.1", File.ReadAllText(Path.Combine(dir, "readme-1.0.0.1.txt")).Trim());
            Assert.True(File.Exists(Path.Combine(dir, "readme-1.0.0.2.txt")));
            Assert.False(File.Exists(Path.Combine(dir, "update-1.0.0.2.zip")));
            Assert.Equal(new[] { "1.0.0.1", "1.0.0.2" }, Recorded(dir));
        }

        [Fact]
        public void OnlyVersionsNewerThanTheRecordAreFetched()
        {
            string dir = InstallUpdater("<UpdateAppLocal><item><VersionAppLocal><number>1.0.0.1</number><dateModified>01/01/2026</dateModified></VersionAppLocal></item></UpdateAppLocal>");
            RunUntilLaunched(dir);
            Assert.False(File.Exists(Path.Combine(dir, "readme-1.0.0.1.txt")));
            Assert.True(File.Exists(Path.Combine(dir, "readme-1.0.0.2.txt")));
            Assert.Equal(new[] { "1.0.0.1", "1.0.0.2" }, Recorded(dir));
        }

        [Fact]
        public void ZipsOfUnknownLengthAreInstalled()
        {
            // The same feed from a server that sends no Content-Length, so each download's total is unknown.
            const int chunked = Port + 1;
            var server = new HttpListener();
            server.Prefixes.Add("http://127.0.0.1:" + chunked + "/");
            server.Start();
            new Thread(() =>
            {
                while (server.IsListening)
                {
                    try
                    {
                        HttpListenerContext context = server.GetContext();
                        string path = Path.Combine(feed, context.Request.Url.AbsolutePath.TrimStart('/'));
                        // Files are served from the same feed folder, and the XML has its port
                        // rewritten so every later download also hits this server.
                        byte[] body = path.EndsWith(".xml") ? Encoding.UTF8.GetBytes(File.ReadAllText(path).Replace(":" + Port + "/", ":" + chunked + "/")) : File.ReadAllBytes(path);
                        // Chunked sending leaves out Content-Length.
                        context.Response.SendChunked = true;
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                    catch (Exception) { }
                }
            }) { IsBackground = true }.Start();
            try
            {
                string dir = InstallUpdater(null);
                RunUntilLaunched(dir, chunked);
                Assert.Equal(new[] { "1.0.0.1", "1.0.0.2" }, Recorded(dir));
            }
            finally
            {
                // Stopping the listener in finally keeps port 8768 from staying busy after a
                // failed assertion.
                server.Stop();
            }
        }
    }

}
