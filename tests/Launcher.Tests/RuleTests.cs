/*
 * Checks the launcher's update rules one at a time by calling its private static members through
 * the reflection helper `L`. Many tests build input in a fresh temporary folder, feed it to a
 * parser or path check, and assert that bad input is refused whole or dropped row by row. The
 * download tests run a local `HttpListener` whose handler serves too many bytes, too few, or
 * ranged bytes in delayed halves. Several tests overwrite shared static state on the launcher
 * class, such as the mirror list, so they depend on that state being reset or cleared first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Xunit;

/// <summary>The rules the jobs rest on.</summary>
public class RuleTests
{
    /// <summary>
    /// Forty hex characters; Sha256 below appends 24 more to reach sixty-four.
    /// </summary>
    const string Sha1 = "0123456789ABCDEF0123456789ABCDEF01234567";
    const string Sha256 = Sha1 + "0123456789ABCDEF01234567";

    [Fact]
    public void LauncherPathsKeepUpdatesInsideTheRoot()
    {
        string root = L.Dir();
        // A backslash separator is accepted and comes back as a normal path below the root.
        Assert.Equal(Path.Combine(root, "Data", "a.txt"), LauncherPaths.Inside(root, "Data\\a.txt"));
        // Refused: parent segments, an absolute path, a colon, the empty string and a leading dot
        // segment.
        foreach (string bad in new[] { "../x", "Data/../../x", "/etc/passwd", "a:b", "", "./x" })
            Assert.Throws<InvalidDataException>(() => LauncherPaths.Inside(root, bad));
        // Checked takes an already combined path and refuses it once it resolves above the root.
        Assert.Throws<InvalidDataException>(() => LauncherPaths.Checked(root, Path.Combine(root, "..", "elsewhere")));
        // A link below the root could redirect writes outside it.
        string outside = L.Dir();
        // Creates a symbolic link inside root that points at a second temp folder.
        Site.Exec("ln", "-s \"" + outside + "\" \"" + Path.Combine(root, "link") + "\"");
        Assert.Throws<InvalidDataException>(() => LauncherPaths.Inside(root, "link/file.txt"));
    }

    /// <summary>
    /// Accepted journals have a header, a kind, a version, a hash and a relative path. A PACK row
    /// is refused with the 64-character hash, a two-part version, a traversal path, a wrong header
    /// or a missing final line, while a VERIFY row takes an empty version and the 64-character
    /// hash.
    /// </summary>
    [Theory]
    [InlineData("NXINSTALL1\nPACK\n1.0.1\n" + Sha1 + "\nnxupdate/1.0.1/pack.zip\n", true)]
    [InlineData("NXINSTALL1\nVERIFY\n\n" + Sha256 + "\nnxupdate/verify_1/manifest.txt\n", true)]
    [InlineData("NXINSTALL2\nPACK\n1.0.1\n" + Sha1 + "\nnxupdate/1.0.1/pack.zip\n", false)]
    [InlineData("NXINSTALL1\nPACK\n1.0.1\n" + Sha256 + "\nnxupdate/1.0.1/pack.zip\n", false)]
    [InlineData("NXINSTALL1\nPACK\n1.0\n" + Sha1 + "\nnxupdate/1.0.1/pack.zip\n", false)]
    [InlineData("NXINSTALL1\nPACK\n1.0.1\n" + Sha1 + "\n../pack.zip\n", false)]
    [InlineData("NXINSTALL1\nPACK\n1.0.1\n" + Sha1 + "\n", false)]
    public void InstallJournalIsValidatedBeforeUse(string journal, bool valid)
    {
        string root = L.Dir();
        File.WriteAllText(Path.Combine(root, "nxinstall.pending"), journal);
        if (valid) Assert.NotNull(LauncherInstall.Read(root));
        else
        {
            Assert.Throws<InvalidDataException>(() => LauncherInstall.Read(root));
            // The update refuses to go on, and Play stays blocked with the recovery status.
            L.Reset(root, "http://127.0.0.1:9", "http://127.0.0.1:9");
            L.Set("canPlay", true);
            // UpdateCore is invoked directly, so the flags below are read only after it returns.
            L.Call("UpdateCore", root);
            Assert.False(L.Get<bool>("canPlay"));
            Assert.Equal("warn", L.Get<string>("mood"));
        }
    }

    /// <summary>
    /// Each row leaves an old executable plus one folder; only the backup folder makes a full
    /// install needed.
    /// </summary>
    [Theory]
    [InlineData("nxlauncher-backup", true)] // left by the launcher's own self-update
    [InlineData("Saves", false)]
    public void FullInstallStartsOnlyInTheLaunchersOwnFolder(string folder, bool needed)
    {
        string root = L.Dir();
        File.WriteAllText(Path.Combine(root, "ATLauncher_NX.exe"), "old launcher");
        Directory.CreateDirectory(Path.Combine(root, folder));
        Assert.Equal(needed, (bool)L.Call("NeedsFullInstall", root));
    }

    [Fact]
    public void DeletesAndPayloadsSpareTheUpdaterState()
    {
        // Backslashes, a subfolder and the update folder's contents all count as protected.
        foreach (string p in new[] { "nxupdate/1.0.1/pack.zip", "ServerIP.ndt", "sub\\ATLauncher_NX.exe", "nxversion.txt", "nxinstall.pending" })
            Assert.True(LauncherInstall.ProtectedDelete(p), p);
        Assert.False(LauncherInstall.ProtectedDelete("Data/old_map.txt"));
        string root = L.Dir();
        // Payloads may not land on the journal, the update folder or anything inside it, nor above
        // the root.
        foreach (string p in new[] { "nxinstall.pending", "nxupdate", "nxupdate\\x.zip", "../x" })
            Assert.Throws<InvalidDataException>(() => LauncherInstall.PayloadPath(root, p));
        Assert.Equal(Path.Combine(root, "Data", "new_map.txt"), LauncherInstall.PayloadPath(root, "Data/new_map.txt"));
    }

    [Fact]
    public void IndexRowsThatDisagreeAreDropped()
    {
        // Eight MiB plus one byte split into two parts is accepted; the same size in one part is
        // dropped, and the lowercase hash is stored uppercase.
        string good = "patch\t1.0.1\t2\t" + (8 * 1024 * 1024 + 1) + "\t" + Sha1.ToLowerInvariant();
        string text = string.Join("\n", good,
            "patch\t1.0.2\t1\t" + (8 * 1024 * 1024 + 1) + "\t" + Sha1,  // parts do not cover the size
            "patch\t1.0.3\t1\t0\t" + Sha1,                               // empty
            "patch\t1.0\t1\t10\t" + Sha1,                                // version
            "patch\t1.0.4\t1\t10\t" + Sha256,                            // hash
            "delta\t1.0.5\t1\t10\t" + Sha1,                              // kind
            "patch\t1.0.6\t1\t10");                                      // fields
        // Of the seven rows, only the first survives.
        var packs = (IList)L.Call("ParseIndex", text, "http://m/nx/hd");
        Assert.Single(packs);
        // The pack URL is the base, a slash, the version and a trailing slash.
        Assert.Equal("http://m/nx/hd/1.0.1/", packs[0].GetType().GetField("url").GetValue(packs[0]));
        Assert.Equal(Sha1, packs[0].GetType().GetField("sha").GetValue(packs[0]));
    }

    /// <summary>
    /// Each row breaks one rule: paths equal except for case, a non-numeric size, a non-hash, and a
    /// two-part version.
    /// </summary>
    [Theory]
    [InlineData("# version 1.0.0\n" + Sha1 + "\t5\ta.txt\n" + Sha1 + "\t5\tA.TXT\n")]
    [InlineData("# version 1.0.0\n" + Sha1 + "\tfive\ta.txt\n")]
    [InlineData("# version 1.0.0\nnot-a-hash\t5\ta.txt\n")]
    [InlineData("# version 1.0\n" + Sha1 + "\t5\ta.txt\n")]
    public void FullListRejectsTheWholeListOnABadLine(string text)
    {
        // Starts as null, so a thrown exception is the only passing outcome.
        string version = null;
        Assert.Throws<InvalidDataException>(() => L.Call("ParseFull", text, version));
    }

    [Fact]
    public void FullListReadsOnceMarks()
    {
        // Byte-order mark, CRLF endings, a lowercase hash, a backslash path and the trailing once
        // flag are all accepted.
        var args = new object[] { "\ufeff# version 1.2.3\r\n" + Sha1.ToLowerInvariant() + "\t5\tConfig\\a.txt\tonce\r\n", null };
        // The args array is passed itself, so reflection writes the by-reference version back into
        // args[1].
        var files = (IList)typeof(ATLauncherNX).GetMethod("ParseFull", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).Invoke(null, args);
        Assert.Equal("1.2.3", args[1]);
        object f = files[0];
        // Backslashes are stored as forward slashes.
        Assert.Equal("Config/a.txt", f.GetType().GetField("Rel").GetValue(f));
        Assert.Equal(Sha1, f.GetType().GetField("Sha").GetValue(f));
        Assert.True((bool)f.GetType().GetField("Once").GetValue(f));
    }

    /// <summary>
    /// Builds a full list with one size-1 row per hash, named f0, f1 and so on, and returns the
    /// parsed entries.
    /// </summary>
    static IList FullFiles(params string[] shas)
    {
        var args = new object[] { "# version 1.0.0\n" + string.Concat(shas.Select((s, i) => s + "\t1\tf" + i + "\n")), null };
        return (IList)typeof(ATLauncherNX).GetMethod("ParseFull", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).Invoke(null, args);
    }

    [Theory]
    [InlineData("NXFULLPACK1\t1.0.1\nP\t0001.zip\t10\t" + Sha256 + "\nF\t" + Sha1 + "\t0001.zip\n")]   // other version
    [InlineData("NXFULLPACK1\t1.0.0\nF\t" + Sha1 + "\t0001.zip\nP\t0001.zip\t10\t" + Sha256 + "\n")]   // F before its P
    [InlineData("NXFULLPACK1\t1.0.0\nP\t0001.zip\t68157441\t" + Sha256 + "\nF\t" + Sha1 + "\t0001.zip\n")] // part too large
    [InlineData("NXFULLPACK1\t1.0.0\nP\t1.zip\t10\t" + Sha256 + "\nF\t" + Sha1 + "\t1.zip\n")]          // part name
    [InlineData("NXFULLPACK1\t1.0.0\nP\t0001.zip\t10\t" + Sha256 + "\n")]                               // file missing
    public void PackedCatalogIsRejectedWhole(string text)
    {
        var list = FullFiles(Sha1);
        // A new list of the same runtime type carries the parsed entries as the set the catalog
        // must cover.
        var todo = (IList)Activator.CreateInstance(list.GetType());
        foreach (object f in list) todo.Add(f);
        Assert.Throws<InvalidDataException>(() => L.Call("ParseFullPackCatalog", text, "1.0.0", todo));
    }

    /// <summary>
    /// The index promises 5 bytes; each row serves a different wrong length, with or without a
    /// declared length.
    /// </summary>
    [Theory]
    [InlineData(10, true)]   // Content-Length disagrees with the index
    [InlineData(10, false)]  // the body runs past the indexed length
    [InlineData(3, false)]   // the body ends early
    public void DownloadKeepsOnlyTheIndexedLength(int served, bool withLength)
    {
        string url;
        var http = L.Serve(c => {
            if (withLength) c.Response.ContentLength64 = served; else c.Response.SendChunked = true;
            c.Response.OutputStream.Write(new byte[served], 0, served);
            c.Response.Close();
        }, out url);
        try
        {
            string temp = Path.Combine(L.Dir(), "part.tmp");
            // The trailing 1 and null are passed as they stand; a false result means the mismatch
            // was caught.
            Assert.False(new PatchNetwork(null).Download(url + "000", temp, 5, null, 1));
            // A failed download leaves no temp file behind.
            Assert.False(File.Exists(temp));
        }
        finally { http.Stop(); }
    }

    [Fact]
    public void RangedDownloadWritesItsChunksAtOnce()
    {
        // Twelve bytes 0 to 11, so a misplaced chunk shows up as a byte mismatch.
        byte[] body = Enumerable.Range(0, 12).Select(i => (byte)i).ToArray();
        string url;
        // Each chunk's body arrives in two halves, so the workers hold the file open together.
        var http = L.Serve(c => {
            // Substring(6) drops the "bytes=" prefix, leaving "from-to".
            string[] range = c.Request.Headers["Range"].Substring(6).Split('-');
            int from = int.Parse(range[0]), to = int.Parse(range[1]);
            c.Response.StatusCode = 206;
            c.Response.AddHeader("Content-Range", "bytes " + from + "-" + to + "/12");
            c.Response.ContentLength64 = to - from + 1;
            // Sends the first two bytes, flushes them, and holds the rest back for half a second.
            c.Response.OutputStream.Write(body, from, 2);
            c.Response.OutputStream.Flush();
            Thread.Sleep(500);
            // The rest is the range length minus those two bytes.
            c.Response.OutputStream.Write(body, from + 2, to - from - 1);
            c.Response.Close();
        }, out url);
        try
        {
            string temp = Path.Combine(L.Dir(), "part.tmp");
            // Both the total length 12 and the file content below must match the served body.
            Assert.True(new PatchNetwork(null).DownloadRanged(url + "000", temp, 12, null, 1, temp, 4, 3));
            Assert.Equal(body, File.ReadAllBytes(temp));
        }
        finally { http.Stop(); }
    }

    [Fact]
    public void CrashReportsGoToHttpsMirrorsOnce()
    {
        // The AO_CRASH_URL override is taken by the crash report job test.
        var mirrors = L.Get<List<string>>("Mirrors");
        // Clears the shared mirror list, so later tests must set their own mirrors.
        mirrors.Clear();
        mirrors.AddRange(new[] { "https://a.example/", "http://b.example", "https://A.example" , "https://c.example" });
        var urls = (List<string>)L.Call("CrashUrls");
        // Only https mirrors are kept, with the trailing slash removed and case left as it is. A
        // fixed fallback address comes last.
        Assert.Equal(new[] { "https://a.example/crash/upload", "https://A.example/crash/upload", "https://c.example/crash/upload", "https://update.gameportal.example/crash/upload" }, urls);
    }

    [Fact]
    public void MirrorListKeepsHttpMirrorsOnceAndAValidHost()
    {
        var mirrors = new List<string>();
        // Comments and blank lines are skipped, the uppercase-scheme duplicate, ftp and a non-URL
        // are dropped, and a bad host line is ignored while a valid one replaces "keep".
        var args = new object[] { "# list\r\n\r\nhttps://one.example/\nHTTPS://ONE.example\nftp://two.example\nnot a url\nhttp://127.0.0.1:8080\nhost bad_host!\nhost 127.0.0.1\n", mirrors, "keep" };
        // Passing args itself lets the host value written back into args[2] be read afterward.
        int n = (int)L.Call("ParseNetList", args);
        Assert.Equal(2, n);
        Assert.Equal(new[] { "https://one.example", "http://127.0.0.1:8080" }, mirrors);
        Assert.Equal("127.0.0.1", args[2]);
        // A list with no usable line returns 0 and leaves the host unchanged.
        args = new object[] { "# nothing\nhost bad_host!\n", new List<string>(), "keep" };
        Assert.Equal(0, L.Call("ParseNetList", args));
        Assert.Equal("keep", args[2]);
    }
}
