/*
 * Runs the built updater end to end under mono in a fresh temporary game folder. Patches are
 * served from a local HttpListener, and each test checks the log, the version file and the
 * unpacked files the updater leaves behind. Each test first writes the version file, patch zips
 * and version_info.lit with Patch or Listed. Serve then starts the listener, Run writes urls.cfg
 * and launches the updater, and WaitForGame or WaitForLog polls until the expected outcome
 * appears. Dispose kills a still-running updater, closes the listener and deletes the whole
 * temporary tree.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace MixMasterUpdater.Tests
{
    // Each test runs the built updater in a folder of its own, against files served on 127.0.0.1.
    public class UpdaterTests : IDisposable
    {
        /// <summary>
        /// Serve maps a request path straight onto root/server, so the updater only reaches these
        /// files through paths that begin with this folder.
        /// </summary>
        private const string PatchPath = "mixmaster/pub/mixmaster/patch/";
        private const string ConfigFile = "mixmaster.cfg";
        /// <summary>
        /// A new GUID per test instance keeps concurrent tests in separate folders, and Dispose
        /// removes the folder recursively.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "updater-" + Guid.NewGuid().ToString("N"));
        private readonly string game;
        private readonly string server;
        /// <summary>
        /// Set by Serve and Run so that Dispose can stop them.
        /// </summary>
        private HttpListener listener;
        private Process updater;

        public UpdaterTests()
        {
            game = Directory.CreateDirectory(Path.Combine(root, "game")).FullName;
            server = Directory.CreateDirectory(Path.Combine(root, "server", PatchPath)).FullName;
            // Copies only files whose names start with AutoUpdater.exe or System. from the test
            // output, so the game folder holds just the updater and those assemblies.
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
            {
                string name = Path.GetFileName(file);
                if (name.StartsWith("AutoUpdater.exe") || name.StartsWith("System."))
                {
                    File.Copy(file, Path.Combine(game, name));
                }
            }
        }

        public void Dispose()
        {
            // Kills only a process that is still running, then waits up to 10 seconds so its files
            // are released before the folder is deleted.
            if (updater != null && !updater.HasExited)
            {
                updater.Kill();
                updater.WaitForExit(10000);
            }
            listener?.Close();
            Directory.Delete(root, true);
        }

        [Fact]
        public void UpdateUnzipsEachNewerPatchRecordsTheLastAndStartsTheGame()
        {
            // With ver0001 installed, only 0002 and 0003 should apply. old.txt must stay absent,
            // only2.txt keeps 0002, and data.txt ends as 0003 because 0003 is extracted after
            // 0002.
            File.WriteAllText(Path.Combine(game, ConfigFile), "ver0001");
            Patch("0001", "old.txt");
            Patch("0002", "only2.txt", "data.txt");
            Patch("0003", "data.txt");

            Run(Serve());

            WaitForGame();
            Assert.False(File.Exists(Path.Combine(game, "old.txt")));
            Assert.Equal("0002", File.ReadAllText(Path.Combine(game, "only2.txt")));
            Assert.Equal("0003", File.ReadAllText(Path.Combine(game, "data.txt")));
            Assert.Empty(Directory.GetFiles(game, "*.zip"));
            Assert.Equal("ver0003", File.ReadAllText(Path.Combine(game, ConfigFile)));
        }

        [Fact]
        public void UpdateTakesVersionsOfMoreDigitsInNumberOrder()
        {
            // Text order would rank "10" below "8", so the expected ver10 shows versions are
            // compared as numbers.
            File.WriteAllText(Path.Combine(game, ConfigFile), "ver8");
            Patch("9", "data.txt");
            Patch("10", "data.txt");

            Run(Serve());

            WaitForGame();
            Assert.Equal("10", File.ReadAllText(Path.Combine(game, "data.txt")));
            Assert.Equal("ver10", File.ReadAllText(Path.Combine(game, ConfigFile)));
        }

        [Fact]
        public void FailOverTakesTheUpdateFromTheNextServer()
        {
            Patch("0001", "data.txt");
            string served = Serve();

            // The first URL refuses connections, so the fetch must fail there and succeed on the
            // second server. With no version file present, patch 0001 is still applied.
            Run(ClosedUrl() + "\n" + served);

            WaitForGame();
            Assert.Contains("Failed to fetch version info", Log());
            Assert.Equal("0001", File.ReadAllText(Path.Combine(game, "data.txt")));
            Assert.Equal("ver0001", File.ReadAllText(Path.Combine(game, ConfigFile)));
        }

        [Fact]
        public void UpToDateStartsTheGameAtOnceAndExits()
        {
            File.WriteAllText(Path.Combine(game, ConfigFile), "ver0002");
            Patch("0001", "data.txt");
            Patch("0002", "data.txt");

            Run(Serve());

            WaitForGame();
            // The absence of data.txt shows neither listed patch was extracted.
            Assert.False(File.Exists(Path.Combine(game, "data.txt")));
        }

        [Fact]
        public void NoServerAnsweringEndsWithNoServersLeft()
        {
            // Only a closed port is listed, so the updater exhausts its list without writing a
            // version file or starting the game.
            Run(ClosedUrl());

            WaitForLog("No servers left to try");
            Assert.False(File.Exists(Path.Combine(game, ConfigFile)));
            Assert.False(File.Exists(Path.Combine(game, "game_started.log")));
        }

        [Fact]
        public void PatchMissingOnEveryServerLeavesTheVersionFile()
        {
            File.WriteAllText(Path.Combine(game, ConfigFile), "ver0001");
            // Version 0002 is listed but has no zip, and the same URL is given twice, so the
            // download is tried on two servers.
            Listed("0002");
            string url = Serve();

            Run(url + "\n" + url);

            WaitForLog("DownloadAndUpdate error: {0}");
            // Splitting on the message yields one more piece than it has occurrences, so 2 means
            // exactly two 404s were logged.
            Assert.Equal(2, Log().Split(new[] { "(404) Not Found" }, StringSplitOptions.None).Length - 1);
            Assert.Equal("ver0001", File.ReadAllText(Path.Combine(game, ConfigFile)));
        }

        [Fact]
        public void BrokenZipLogsTheExtractErrorAndLeavesTheVersionFile()
        {
            File.WriteAllText(Path.Combine(game, ConfigFile), "ver0001");
            // Listed returns the version folder, into which plain text is written under the zip's
            // name.
            File.WriteAllText(Path.Combine(Listed("0002"), "0002.zip"), "not a zip");

            Run(Serve());

            WaitForLog("DownloadAndUpdate error:");
            // The downloaded file stays in the game folder when extraction fails.
            Assert.Equal("not a zip", File.ReadAllText(Path.Combine(game, "0002.zip")));
            Assert.Equal("ver0001", File.ReadAllText(Path.Combine(game, ConfigFile)));
            Assert.False(File.Exists(Path.Combine(game, "game_started.log")));
        }

        [Fact]
        public void MissingGameLogsTheLaunchError()
        {
            Listed("0001");
            File.WriteAllText(Path.Combine(game, ConfigFile), "ver0001");

            // withGame false skips copying start.exe, so the launch has nothing to run.
            Run(Serve(), withGame: false);

            WaitForLog("LaunchMixer error:");
        }

        [Fact]
        public void PortugueseLocaleLogsPortugueseLines()
        {
            File.WriteAllText(Path.Combine(game, ConfigFile), "ver0001");
            Listed("0001");

            Run(Serve(), "pt_BR.UTF-8");

            WaitForGame();
            Assert.Contains("Tentando baixar informações de versão de:", Log());
            Assert.Contains("Todas as atualizações concluídas", Log());
        }

        [Fact]
        public void WithoutUrlsCfgTheDefaultServerIsTried()
        {
            // Passing null writes no urls.cfg at all.
            Run(null);

            WaitForLog("Attempting to download version info from: https://gamedata.example/");
        }

        [Fact]
        public void WindowMovesWhenDraggedAndCancelEndsIt()
        {
            // The port listens but never accepts, so the updater stays on its download step with
            // the window open.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            try
            {
                // With a French locale the cancel label shows up as its own X window named
                // Annuler.
                Run("http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port, "fr_FR.UTF-8");
                string cancel = null;
                // Polls up to 100 times at 200 ms, about 20 seconds.
                for (int i = 0; i < 100 && string.IsNullOrEmpty(cancel); i++)
                {
                    Thread.Sleep(200);
                    cancel = Xdotool("search --name ^Annuler$").Trim();
                }
                Assert.NotEmpty(cancel);
                int[] before = LabelPosition(cancel);
                // lblCancel stands at (430, 326) in the form: press on the form itself, 5 pixels in.
                int x = before[0] - 425, y = before[1] - 321;
                // Drags by (40, 30), so the label is expected at exactly that offset afterwards.
                Xdotool($"mousemove {x} {y} mousedown 1 sleep 0.3 mousemove {x + 40} {y + 30} sleep 0.3 mouseup 1 sleep 0.3");
                int[] after = LabelPosition(cancel);
                Assert.Equal(new[] { before[0] + 40, before[1] + 30 }, after);

                Xdotool($"mousemove --window {cancel} 10 10 click 1");
                Assert.True(updater.WaitForExit(10000));
            }
            finally
            {
                silent.Stop();
            }
        }

        private static int[] LabelPosition(string window)
        {
            // getmouselocation prints fields such as x:123 y:456, and Substring(2) strips each x:
            // or y: prefix.
            string[] location = Xdotool($"mousemove --window {window} 0 0 sleep 0.2 getmouselocation").Split(' ');
            return new[] { int.Parse(location[0].Substring(2)), int.Parse(location[1].Substring(2)) };
        }

        private static string Xdotool(string arguments)
        {
            var xdotool = Process.Start(new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            // Reads all output before waiting, so a full pipe cannot block xdotool.
            string output = xdotool.StandardOutput.ReadToEnd();
            xdotool.WaitForExit(10000);
            return output;
        }

        private void Run(string urls, string language = "en_US.UTF-8", bool withGame = true)
        {
            if (urls != null)
            {
                File.WriteAllText(Path.Combine(game, "urls.cfg"), urls + "\n");
            }
            if (withGame)
            {
                string stubs = AppDomain.CurrentDomain.BaseDirectory;
                // Walks up parent folders until one holds stubs. TrimEnd removes a trailing slash
                // so that GetDirectoryName moves to the parent instead of just dropping the slash.
                while (!Directory.Exists(Path.Combine(stubs, "stubs")))
                {
                    stubs = Path.GetDirectoryName(stubs.TrimEnd('/'));
                }
                File.Copy(Path.Combine(stubs, "stubs", "start.exe"), Path.Combine(game, "start.exe"));
            }
            var start = new ProcessStartInfo("mono", "AutoUpdater.exe") { WorkingDirectory = game, UseShellExecute = false };
            // LC_ALL would override LANG, so it is removed for the chosen language to take effect.
            start.EnvironmentVariables.Remove("LC_ALL");
            start.EnvironmentVariables["LANG"] = language;
            // Now and then a start under Xvfb fails to open the display and ends before its first log line.
            for (int attempt = 0; attempt < 3 && Log() == ""; attempt++)
            {
                // At most three launches, each waiting until the process ends or the log gains
                // text. A non-empty log stops further attempts.
                updater = Process.Start(start);
                WaitUntil(() => updater.HasExited || Log() != "");
            }
        }

        private string Log()
        {
            string path = Path.Combine(game, "updater.log");
            // An empty string stands for no log yet, which Run treats as the updater not having
            // started.
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        private static void WaitUntil(Func<bool> done)
        {
            // Checks up to 150 times at 200 ms, about 30 seconds, then asserts once more so a
            // timeout fails the test.
            for (int i = 0; i < 150 && !done(); i++)
            {
                Thread.Sleep(200);
            }
            Assert.True(done());
        }

        private void WaitForLog(string line)
        {
            WaitUntil(() => Log().Contains(line));
        }

        private void WaitForGame()
        {
            WaitUntil(() => File.Exists(Path.Combine(game, "game_started.log")));
            // After the game stub has run, the updater itself must also exit within 10 seconds.
            Assert.True(updater.WaitForExit(10000));
        }

        private string Listed(string version)
        {
            // Each call appends one tab-separated line, so listing order follows call order. The
            // returned folder is where that version's zip belongs.
            File.AppendAllText(Path.Combine(server, "version_info.lit"), version + "\tnotes\n");
            return Directory.CreateDirectory(Path.Combine(server, version)).FullName;
        }

        // A patch whose files each hold the version's name.
        private void Patch(string version, params string[] files)
        {
            // The zip lands at server folder/version/version.zip, for example 0002/0002.zip.
            using (ZipArchive zip = ZipFile.Open(Path.Combine(Listed(version), version + ".zip"), ZipArchiveMode.Create))
            {
                foreach (string file in files)
                {
                    using (var writer = new StreamWriter(zip.CreateEntry(file).Open()))
                    {
                        writer.Write(version);
                    }
                }
            }
        }

        private static int FreePort()
        {
            // Port 0 makes the OS pick a free port, which is read and released. Nothing listens
            // there afterwards, so ClosedUrl connections are refused.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private static string ClosedUrl()
        {
            return "http://127.0.0.1:" + FreePort();
        }

        // Serves the files under the server folder, 404 for the rest.
        private string Serve()
        {
            // Each call starts its own listener on a new port and replaces the stored one.
            string url = "http://127.0.0.1:" + FreePort();
            listener = new HttpListener();
            listener.Prefixes.Add(url + "/");
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context = await listener.GetContextAsync();
                    // The URL path is joined onto root/server, so a request for the patch folder's
                    // 0001/0001.zip reads server/mixmaster/pub/mixmaster/patch/0001/0001.zip.
                    string file = Path.Combine(root, "server", context.Request.Url.AbsolutePath.TrimStart('/'));
                    if (File.Exists(file))
                    {
                        byte[] body = File.ReadAllBytes(file);
                        context.Response.ContentLength64 = body.Length;
                        context.Response.OutputStream.Write(body, 0, body.Length);
                    }
                    else
                    {
                        context.Response.StatusCode = 404;
                    }
                    context.Response.Close();
                }
            });
            return url;
        }
    }
}
