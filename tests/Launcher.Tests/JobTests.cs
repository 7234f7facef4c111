/*
 * End-to-end tests of the launcher's jobs: install, patch, resume, verify, mirror fallback, server
 * pause, crash upload, play, window painting, settings, news and self-update. Most build a local
 * HTTP site with Site and a game folder, run a job, then assert on files on disk and on named
 * launcher values such as canPlay and statusText. Several values persist between tests (the shared
 * network object, the mirror cache, files in the launcher's folder), so parallel runs are disabled
 * and some tests clean up in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>One test a job, through the launcher's own code.</summary>
public class JobTests
{
    static string Read(string dir, string rel) { return File.ReadAllText(Path.Combine(dir, rel)); }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void FullInstallOfAnEmptyFolder(bool packs)
    {
        using (var site = new Site(packs))
        {
            string dir = L.Dir();
            // With packs the single files are gone, so only the packed catalog can serve them.
            var expected = site.Rows("full.txt").ToDictionary(r => r[2], r => File.ReadAllBytes(site.File("files/" + r[2])));
            // The expected bytes are read first because this deletes the very files they come
            // from.
            if (packs) Directory.Delete(site.File("files"), true);
            L.Run(dir, "ATLauncher_NX.exe", "", new Dictionary<string, string> { { "AO_FULL_ONLY", "1" }, { "AO_PATCH_URL", site.Url }, { "AO_API_URL", site.Url } });
            // The job's result file must start with OK, every listed file must match byte for
            // byte, the version must read 1.0.0 and nxfull.state must be gone once the install
            // completes.
            Assert.StartsWith("OK", Read(dir, "nxfull_test.txt"));
            foreach (var f in expected) Assert.Equal(f.Value, File.ReadAllBytes(Path.Combine(dir, f.Key)));
            Assert.Equal("1.0.0", Read(dir, "nxversion.txt"));
            Assert.False(File.Exists(Path.Combine(dir, "nxfull.state")));
        }
    }

    /// <summary>
    /// State after 1.0.1 is committed: the new map exists, the old map and the delete list are
    /// gone, no journal or staging folder is left, and play is allowed.
    /// </summary>
    static void AssertAt101(string dir)
    {
        Assert.Equal("1.0.1", Read(dir, "nxversion.txt"));
        Assert.True(File.Exists(Path.Combine(dir, "Data/new_map.txt")));
        Assert.False(File.Exists(Path.Combine(dir, "Data/old_map.txt")));
        Assert.False(File.Exists(Path.Combine(dir, "nxdelete.txt")));
        Assert.False(File.Exists(Path.Combine(dir, "nxinstall.pending")));
        Assert.False(Directory.Exists(Path.Combine(dir, "nxupdate")));
        Assert.True(L.Get<bool>("canPlay"));
    }

    [Fact]
    public void PatchUpdateFetchesChecksAndCommits()
    {
        using (var site = new Site())
        {
            string dir = site.Game("full.txt", "1.0.0");
            L.Reset(dir, site.Url, site.Url);
            L.Call("Update", dir);
            AssertAt101(dir);
        }
    }

    [Fact]
    public void InterruptedInstallBlocksPlayThenResumes()
    {
        using (var site = new Site())
        {
            string dir = site.Game("full.txt", "1.0.0");
            // The fifth tab-separated field of index.txt is the pack hash written into the journal
            // below.
            string sha = File.ReadAllText(site.File("index.txt")).Trim().Split('\t')[4];
            string pack = Path.Combine(dir, "nxupdate", "1.0.1", "pack.zip");
            Directory.CreateDirectory(Path.GetDirectoryName(pack));
            File.Copy(site.File("1.0.1/000"), pack);
            // Journal lines: format tag, PACK, target version, pack hash, and the pack path
            // relative to the game folder, each ending in a newline.
            File.WriteAllText(Path.Combine(dir, "nxinstall.pending"), "NXINSTALL1\nPACK\n1.0.1\n" + sha + "\nnxupdate/1.0.1/pack.zip\n");
            L.Reset(dir, site.Url, site.Url);
            L.Set("canPlay", true);
            // Even just after being set true, canPlay must read false while nxinstall.pending
            // exists.
            Assert.False(L.Get<bool>("canPlay"));
            // The parts are gone from the server: only the journaled pack can finish the install.
            File.Delete(site.File("1.0.1/000"));
            L.Call("Update", dir);
            AssertAt101(dir);
        }
    }

    [Fact]
    public void VerifyFetchesDamagedAndMissingFiles()
    {
        using (var site = new Site())
        {
            string dir = site.Game("manifest.txt", "1.0.1");
            File.WriteAllText(Path.Combine(dir, "Data/items.txt"), "damaged");
            File.Delete(Path.Combine(dir, "readme.txt"));
            L.Reset(dir, site.Url, site.Url);
            L.Call("VerifyFiles", dir);
            foreach (string[] r in site.Rows("manifest.txt"))
                Assert.Equal(File.ReadAllBytes(site.File("files/" + r[2])), File.ReadAllBytes(Path.Combine(dir, r[2])));
            // "updated 2" counts the damaged items.txt and the deleted readme.txt; "Checked"
            // counts every manifest row.
            Assert.Equal("Checked " + site.Rows("manifest.txt").Count + ", updated 2", L.Get<string>("statusText"));
            Assert.False(File.Exists(Path.Combine(dir, "nxinstall.pending")));
        }
    }

    [Fact]
    public void NoMirrorLeavesTheGameAndFailedMirrorsGiveWay()
    {
        // dead is a local URL with nothing listening; cache is the mirror list in the launcher's
        // own folder, shared with other tests.
        string dead = "http://127.0.0.1:" + L.FreePort(), cache = Path.Combine(L.Bin, "nxmirrors.txt");
        using (var site = new Site())
        {
            string dir = site.Game("full.txt", "1.0.0");
            L.Reset(dir, dead, dead);
            L.Call("Update", dir);
            // With patch and API hosts both dead, the job ends as noupd, play stays allowed and
            // the 1.0.0 files are untouched.
            Assert.Equal("noupd", L.Get<string>("statusKey"));
            Assert.True(L.Get<bool>("canPlay"));
            Assert.Equal("1.0.0", Read(dir, "nxversion.txt"));
            Assert.True(File.Exists(Path.Combine(dir, "Data/old_map.txt")));

            // The API host's mirror list names the live mirror after the dead one failed.
            File.Delete(cache);
            // The cache was deleted just before, so the mirror list must come from the API host
            // rather than a saved copy.
            L.Reset(dir, site.Url, dead);
            L.Call("Update", dir);
            AssertAt101(dir);
            // The live mirror is remembered; the cache is then removed so no later test starts
            // with it.
            Assert.Contains(site.Url, File.ReadAllText(cache));
            File.Delete(cache);
        }
    }

    [Fact]
    public void LongServerPauseEndsTheUpdateWithPlayAllowed()
    {
        var http = new HttpListener();
        string url = "http://127.0.0.1:" + L.FreePort();
        http.Prefixes.Add(url + "/");
        http.Start();
        new Thread(() => {
            // Every request gets 503 with Retry-After 120 seconds; after Stop, GetContext throws
            // and the catch ends the loop.
            try { for (;;) { var c = http.GetContext(); c.Response.StatusCode = 503; c.Response.Headers["Retry-After"] = "120"; c.Response.Close(); } }
            catch { }
        }) { IsBackground = true }.Start();
        try
        {
            string dir = L.Dir();
            File.WriteAllText(Path.Combine(dir, "nxversion.txt"), "1.0.0");
            L.Reset(dir, url, url);
            L.Call("Update", dir);
            Assert.True(L.Get<bool>("canPlay"));
            Assert.Contains("requested a pause", L.Get<string>("statusText"));
        }
        finally
        {
            http.Stop();
            // The pause holds for two minutes on the shared network object; later tests need it gone.
            object net = L.Get<object>("patchNetwork");
            // GetField returns null for a misspelled or renamed field, and SetValue then throws;
            // 0L only fits fields of type long.
            foreach (string f in new[] { "deferredTick", "cooldownTick", "nextByteTick" })
                net.GetType().GetField(f, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(net, 0L);
        }
    }

    /// <summary>
    /// Decompresses an upload and splits it into named records after the 6-byte AOCR1 header. Each
    /// record is a 4-byte name length n, n bytes of UTF-8 name, a 4-byte data length d and d bytes,
    /// lengths in BitConverter's machine byte order. Example: name dump (n=4) with 64 data bytes
    /// spans 8+4+64=76 bytes. A repeated name keeps its last data.
    /// </summary>
    static Dictionary<string, byte[]> Records(string upload)
    {
        var r = new Dictionary<string, byte[]>();
        using (var gz = new GZipStream(File.OpenRead(upload), CompressionMode.Decompress))
        using (var ms = new MemoryStream()) {
            gz.CopyTo(ms);
            byte[] b = ms.ToArray();
            Assert.Equal("AOCR1\n", Encoding.ASCII.GetString(b, 0, 6));
            for (int i = 6; i < b.Length;)
            {
                int n = BitConverter.ToInt32(b, i), d = BitConverter.ToInt32(b, i + 4 + n);
                r[Encoding.UTF8.GetString(b, i + 4, n)] = b.Skip(i + 8 + n).Take(d).ToArray();
                i += 8 + n + d;
            }
        }
        return r;
    }

    [Fact]
    public void CrashDumpAndDiagnosticsGoUpOnce()
    {
        using (var site = new Site())
        {
            string game = L.Dir();
            // 4 + 60 = 64 bytes, the size the meta.json record must report.
            byte[] dump = Encoding.ASCII.GetBytes("MDMP" + new string('x', 60));
            File.WriteAllBytes(Path.Combine(game, "Atlantica.log"), dump);
            File.WriteAllText(Path.Combine(game, "FXHitch.txt"), "hitch 120 ms\n");
            var env = new Dictionary<string, string> { { "AO_CRASH_ONLY", game }, { "AO_CRASH_URL", site.Url + "/crash/upload" }, { "AO_PATCH_URL", site.Url } };
            L.Run(L.Dir(), "ATLauncher_NX.exe", "", env);
            // Two runs but only two uploads in all, one crash and one diag, so neither is sent
            // again on the second run.
            L.Run(L.Dir(), "ATLauncher_NX.exe", "", env);
            string[] uploads = Directory.GetFiles(Path.Combine(site.Root, "uploads"), "*.bin");
            Assert.Equal(2, uploads.Length);
            // The server stores an empty X-AO-Kind value when the header is absent, which marks
            // the crash upload.
            var crash = Records(uploads.Single(u => File.ReadAllText(Path.ChangeExtension(u, ".headers")).Contains("X-AO-Kind: \n")));
            Assert.Equal(dump, crash["dump"]);
            Assert.Contains("\"dump_size\":64", Encoding.UTF8.GetString(crash["meta.json"]));
            var diag = Records(uploads.Single(u => File.ReadAllText(Path.ChangeExtension(u, ".headers")).Contains("X-AO-Kind: diag")));
            Assert.Equal("hitch 120 ms\n", Encoding.UTF8.GetString(diag["FXHitch.txt"]));
            Assert.True(File.Exists(Path.Combine(game, "nxcrash.txt")));
        }
    }

    [Fact]
    public void PlayPointsTheGameAtTheHostAndStartsIt()
    {
        // RunGame plays the game in the launcher's own folder.
        string bin = L.Bin, run = Path.Combine(bin, "game-run.txt"), ndt = Path.Combine(bin, "ServerIP.ndt");
        File.Delete(run);
        // UnicodeEncoding(false, true) writes UTF-16 little-endian with a byte-order mark; the
        // server line holds the host twice, then a port.
        File.WriteAllText(ndt, "ServerDNS1\r\ngame.gameportal.example game.gameportal.example 10000\r\n<End>\r\n", new UnicodeEncoding(false, true));
        try
        {
            L.Reset(bin, "http://127.0.0.1:9", "http://127.0.0.1:9");
            // es must reach the game's config as SPA, and GameHost must replace both host fields
            // of the server line while the port stays.
            L.Set("lang", "es");
            L.Set("GameHost", "127.0.0.1");
            L.Set("resolveStarted", 0);
            L.Get<ManualResetEvent>("gameIpDone").Reset();
            L.Set("form", new NxForm());
            L.Call("RunGame");
            // Waits at most 200 × 100 ms = 20 s for the started game to write its line.
            for (int i = 0; i < 200 && !File.Exists(run); i++) Thread.Sleep(100);
            Assert.StartsWith("ServerDNS1\r\n127.0.0.1 127.0.0.1 10000", File.ReadAllText(ndt, Encoding.Unicode));
            Assert.EndsWith("\t127.0.0.1 127.0.0.1 10000\tSPA", File.ReadAllText(run).Trim());
        }
        finally
        {
            if (L.Get<Form>("form") != null) L.Get<Form>("form").Dispose();
            L.Set("form", null);
            File.Delete(ndt);
            File.Delete(run);
            // The Config folder in the launcher's folder holds the SoundConfig.dat the game read;
            // it is removed so later tests start without it.
            Directory.Delete(Path.Combine(bin, "Config"), true);
        }
    }

    static Dictionary<string, Rectangle> Paint()
    {
        // The form is made once at 1100×680 with fonts built, then reused until a test clears it.
        if (L.Get<Form>("form") == null) { L.Set("form", new NxForm { ClientSize = new Size(1100, 680) }); L.Call("BuildFonts"); }
        using (var bmp = new Bitmap(1100, 680))
        using (var g = Graphics.FromImage(bmp))
            L.Call("PaintAll", L.Get<Form>("form"), new PaintEventArgs(g, new Rectangle(0, 0, 1100, 680)));
        return L.Get<Dictionary<string, Rectangle>>("hits");
    }
    static void Click(string hit)
    {
        // Paints first so the rectangles match the current state, then clicks the center: a
        // rectangle at (10, 20) sized 100×40 is clicked at (60, 40).
        Rectangle r = Paint()[hit];
        L.Call("ClickAll", L.Get<Form>("form"), new MouseEventArgs(MouseButtons.Left, 1, r.X + r.Width / 2, r.Y + r.Height / 2, 0));
    }

    [Fact]
    public void WindowPaintsItsHits()
    {
        L.Reset(L.Dir(), "http://127.0.0.1:9");
        L.Set("showSettings", false);
        var hits = Paint();
        foreach (string h in new[] { "play", "verify", "settings", "lang_0", "lang_1", "lang_2", "site", "report" }) Assert.Contains(h, hits.Keys);
        // set_done exists only while the settings panel is shown.
        Assert.DoesNotContain("set_done", hits.Keys);
        L.Set("showSettings", true);
        hits = Paint();
        foreach (string h in new[] { "set_res_0", "set_full", "set_window", "set_done" }) Assert.Contains(h, hits.Keys);
        // Reset so later tests start with settings hidden.
        L.Set("showSettings", false);
    }

    [Fact]
    public void LanguageAndSettingsClicksWriteTheGameConfig()
    {
        string dir = L.Dir(), cfg = Path.Combine(dir, "Config", "SoundConfig.dat");
        L.Reset(dir, "http://127.0.0.1:9");
        L.Set("showSettings", false);
        // ready is set first so the language click can be seen re-rendering statusText in Russian.
        L.Call("Status", "ready", "");
        Click("lang_1");
        Assert.Equal("ru", L.Get<string>("lang"));
        Assert.Equal("Игра обновлена, можно играть.", L.Get<string>("statusText"));
        Click("settings");
        Click("set_res_0");
        Click("set_full");
        Click("set_done");
        Assert.False(L.Get<bool>("showSettings"));
        // The config must hold exactly three lines: the language code, the first listed resolution
        // and full screen on.
        Assert.Equal(new[] { "Language=RUS", "Resolution=1024x768", "FullScreenMode=1" }, File.ReadAllLines(cfg));

        // A resolution the list lacks is added and chosen.
        File.WriteAllText(cfg, "Resolution=1234x567\r\nFullScreenMode=1\r\n");
        // fullScreen is set false so reading back true shows LoadSettings took it from the file.
        L.Set("fullScreen", false);
        L.Call("LoadSettings");
        int[][] list = L.Get<int[][]>("ResList");
        Assert.Equal(new[] { 1234, 567 }, list[L.Get<int>("resIdx")]);
        Assert.True(L.Get<bool>("fullScreen"));
    }

    [Fact]
    public void NewsAndServerStatusComeFromTheApiHost()
    {
        using (var site = new Site())
        {
            L.Reset(L.Dir(), site.Url, site.Url);
            // news and serverUp are cleared first so the assertions can pass only on fetched data.
            L.Set("news", new List<string[]>());
            L.Set("serverUp", false);
            L.Call("FetchNews");
            L.Call("FetchStatus");
            Assert.Equal("Server is live", L.Get<List<string[]>>("news")[0][1]);
            Assert.True(L.Get<bool>("serverUp"));
            Assert.Equal(42, L.Get<int>("online"));
        }
    }

    [Fact]
    public void LauncherSelfUpdateSwapsAndCleansUp()
    {
        // A unique staged name per run keeps leftovers of earlier runs from being taken for this
        // one's.
        string dir = L.Dir(), fresh = L.Dir(), staged = "ATLauncher_NX.update-" + Guid.NewGuid().ToString("N") + ".exe";
        byte[] launcher = File.ReadAllBytes(Path.Combine(L.Bin, "ATLauncher_NX.exe"));
        // A placeholder that the swap must replace with the real launcher bytes.
        File.WriteAllText(Path.Combine(dir, "ATLauncher_NX.exe"), "old launcher");
        string sha;
        using (var h = SHA256.Create()) sha = BitConverter.ToString(h.ComputeHash(launcher)).Replace("-", "");
        // Both end in a restarted launcher with its window, on the display and with servers that do not answer.
        string dead = "http://127.0.0.1:" + L.FreePort();
        // DISPLAY is passed through so the restarted launcher can open its window; all three
        // server URLs point at the dead port.
        var env = new Dictionary<string, string> { { "DISPLAY", Environment.GetEnvironmentVariable("DISPLAY") }, { "AO_PATCH_URL", dead }, { "AO_API_URL", dead }, { "AO_CRASH_URL", dead } };
        try
        {
            L.Run(dir, staged, "--apply-launcher-update 999999 0 " + sha, env);
            Assert.Equal(launcher, File.ReadAllBytes(Path.Combine(dir, "ATLauncher_NX.exe")));
            // The restarted launcher (--launcher-updated) deletes the staged copy.
            for (int i = 0; i < 300 && File.Exists(Path.Combine(dir, staged)); i++) Thread.Sleep(100);
            Assert.False(File.Exists(Path.Combine(dir, staged)));

            // The upgrade program run in an empty folder must leave the current launcher there.
            L.Run(fresh, "ATLauncher_NX_Upgrade.exe", "", env);
            Assert.Equal(launcher, File.ReadAllBytes(Path.Combine(fresh, "ATLauncher_NX.exe")));
        }
        finally
        {
            // Kills every process whose /proc cmdline mentions either test folder, so restarted
            // launchers don't outlive the test; errors such as a process having already exited are
            // ignored.
            foreach (string p in Directory.GetDirectories("/proc"))
                try
                {
                    string cmd = File.ReadAllText(p + "/cmdline");
                    if (cmd.Contains(dir) || cmd.Contains(fresh)) System.Diagnostics.Process.GetProcessById(int.Parse(Path.GetFileName(p))).Kill();
                }
                catch { }
        }
    }
}
