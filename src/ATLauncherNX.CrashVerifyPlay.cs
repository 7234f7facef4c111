/*
 * Sends crash reports, checks and repairs game files against a server manifest, and starts the
 * game. StartCrashCheck runs CrashCheck on a background thread. CrashCheck takes a recent
 * minidump, skips it if its SHA-1 is already in the state file, and packs it with metadata and log
 * tails into one gzip body, which it posts to each crash URL in turn. VerifyFilesCore fetches a
 * manifest from the first host that answers, then worker threads share one work list, hash local
 * files and download any that differ. RunGame refuses while an install is pending, sets language
 * and server IP, launches the executable and exits the launcher.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Net;
using System.Net.Http;
using System.Collections.Generic;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Windows.Forms;
using System.Threading;
using Microsoft.Win32;

partial class ATLauncherNX
{
    /// <summary>
    /// Returns the HTTP status as an int. Non-2xx answers arrive as a WebException that carries a
    /// Response, so their status is still returned. 0 means no HTTP answer at all, such as a
    /// timeout, DNS failure or any other exception, and callers treat it like any other failure and
    /// try the next URL.
    /// </summary>
    private static int CrashPost(string url, byte[] body, string kind = null)
    {
        try
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.Timeout = 30000;
            req.ReadWriteTimeout = 60000;
            req.ContentType = "application/octet-stream";
            req.UserAgent = "ATLauncher_NX/" + LauncherVersion;
            req.Headers["X-AO-Token"] = CrashToken;
            if (kind != null) req.Headers["X-AO-Kind"] = kind;
            req.ContentLength = body.Length;
            using (Stream rs = req.GetRequestStream())
                rs.Write(body, 0, body.Length);
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                return (int)resp.StatusCode;
        }
        catch (System.Net.WebException we)
        {
            HttpWebResponse er = we.Response as HttpWebResponse;
            // Closing the error response frees its connection; a failing Close is ignored so the
            // status code is still returned.
            if (er != null) { int c = (int)er.StatusCode; try { er.Close(); } catch {} return c; }
            return 0;
        }
        catch { return 0; }
    }

    /// <summary>
    /// The lock stops two calls from sending the same dump at once or rewriting the state file at
    /// the same time.
    /// </summary>
    private static void CrashCheck(string root)
    {
        lock (crashLock)
        {
            string log = Path.Combine(root, "Atlantica.log");
            FileInfo fi = new FileInfo(log);
            // The file needs at least 32 bytes, enough for the signature check below, and at most
            // CrashMaxRaw. A 10-byte log, or one last written more than 30 days ago, is skipped.
            if (!fi.Exists || fi.Length < 32 || fi.Length > CrashMaxRaw)
                return;
            if ((DateTime.UtcNow - fi.LastWriteTimeUtc).TotalDays > 30)
                return;
            byte[] dump;
            // The share flags let the file be read while another process still holds it open for
            // writing or deletes it.
            using (FileStream f = new FileStream(log, FileMode.Open, FileAccess.Read,
                       FileShare.ReadWrite | FileShare.Delete))
            {
                dump = new byte[f.Length];
                int done = 0, r;
                // Read can return fewer bytes than asked, so the loop runs until the buffer is
                // full or Read returns 0. If the file shrank meanwhile, done stays short and
                // nothing is sent.
                while (done < dump.Length && (r = f.Read(dump, done, dump.Length - done)) > 0)
                    done += r;
                if (done != dump.Length) return;
            }
            // Only files that start with the minidump signature "MDMP" are sent.
            if (!(dump[0] == 'M' && dump[1] == 'D' && dump[2] == 'M' && dump[3] == 'P'))
                return;
            string hash;
            using (SHA1 sha = SHA1.Create())
                hash = BitConverter.ToString(sha.ComputeHash(dump)).Replace("-", "").ToLowerInvariant();
            // Each ticket is one state-file line holding the write time in ticks, the size and the
            // hash. The duplicate check below only looks for the hash, so the same content with a
            // new timestamp is not sent again.
            string ticket = fi.LastWriteTimeUtc.Ticks + " " + fi.Length + " " + hash;
            string state = Path.Combine(root, CrashState);
            try
            {
                // A state file that can't be read is ignored, and the dump is sent.
                if (File.Exists(state) && File.ReadAllText(state).Contains(hash))
                    return;
            }
            catch { }
            string meta = CrashMeta(root, fi, hash);
            byte[] body;
            using (MemoryStream buf = new MemoryStream())
            {
                // leaveOpen is true so that disposing the gzip stream writes its final block
                // without closing buf. ToArray runs only after this using block ends; called
                // inside it, it would return truncated gzip data.
                using (GZipStream gz = new GZipStream(buf, CompressionLevel.Optimal, true))
                {
                    // The body starts with an ASCII header line, followed by length-prefixed
                    // records written by CrashRec.
                    byte[] magic = Encoding.ASCII.GetBytes("AOCR1\n");
                    gz.Write(magic, 0, magic.Length);
                    CrashRec(gz, "meta.json", Encoding.UTF8.GetBytes(meta));
                    CrashRec(gz, "dump", dump);
                    // Tail returns null for a missing or unreadable log, and CrashRec then writes
                    // a zero-length record under that name.
                    CrashRec(gz, "ErrorLog.txt", Tail(Path.Combine(root, "Config", "ErrorLog.Txt"), 4096, root));
                    CrashRec(gz, "DUILog.txt", Tail(Path.Combine(root, "Config", "DUILog.txt"), 8192, root));
                }
                body = buf.ToArray();
            }
            // A compressed body over CrashMaxBody is never uploaded but is still recorded, so the
            // same oversized dump is not rebuilt on every start.
            bool remember = body.Length > CrashMaxBody;
            if (!remember)
                foreach (string url in CrashUrls())
                {
                    int code = CrashPost(url, body);
                    NetLog("crash " + url + " -> " + code);
                    // A 2xx answer means the server took the report. 400, 413 and 415 are final
                    // rejections of this payload, so it is recorded and never retried. 401 and 429
                    // stop the loop without recording, so the next start tries again. Any other
                    // code, including 0, moves on to the next URL.
                    if ((code >= 200 && code < 300) || code == 400 || code == 413 || code == 415)
                    {
                        remember = true;
                        break;
                    }
                    if (code == 401 || code == 429) break;
                }
            if (remember)
            {
                try
                {
                    // Existing non-blank lines are kept, the new ticket is added and only the last
                    // 20 remain. With 20 lines already stored, the 21st causes RemoveRange(0, 1),
                    // which drops the oldest.
                    List<string> kept = new List<string>();
                    if (File.Exists(state))
                        foreach (string l in File.ReadAllLines(state))
                            if (l.Trim().Length > 0) kept.Add(l);
                    kept.Add(ticket);
                    if (kept.Count > 20) kept.RemoveRange(0, kept.Count - 20);
                    File.WriteAllLines(state, kept.ToArray());
                }
                catch { }
            }
        }
    }

    /// <summary>
    /// When AO_CRASH_URL is set, it is the only URL and is used as given. Otherwise the list is the
    /// mirrors followed by DefaultMirrors[0], keeping only https hosts, trimming trailing slashes
    /// and skipping duplicate upload URLs, so a host with and without a trailing '/' yields one
    /// entry.
    /// </summary>
    static List<string> CrashUrls()
    {
        List<string> urls = new List<string>();
        string overrideUrl = Environment.GetEnvironmentVariable("AO_CRASH_URL");
        if (!string.IsNullOrEmpty(overrideUrl)) { urls.Add(overrideUrl); return urls; }
        List<string> hosts = new List<string>();
        // If copying Mirrors fails, only the default host is used.
        try { hosts.AddRange(Mirrors.ToArray()); } catch { }
        hosts.Add(DefaultMirrors[0]);
        foreach (string host in hosts)
        {
            string h = (host ?? "").TrimEnd('/');
            if (h.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                && !urls.Contains(h + "/crash/upload"))
                urls.Add(h + "/crash/upload");
        }
        return urls;
    }

    /// <summary>
    /// Each record is a 4-byte name length, the UTF-8 name, a 4-byte data length and the data. The
    /// lengths use BitConverter's machine byte order. "dump" with 3 bytes of data becomes 4,
    /// "dump", 3, then the three bytes.
    /// </summary>
    private static void CrashRec(Stream s, string name, byte[] data)
    {
        if (data == null) data = new byte[0];
        byte[] nm = Encoding.UTF8.GetBytes(name);
        s.Write(BitConverter.GetBytes(nm.Length), 0, 4);
        s.Write(nm, 0, nm.Length);
        s.Write(BitConverter.GetBytes(data.Length), 0, 4);
        s.Write(data, 0, data.Length);
    }

    /// <summary>
    /// Returns at most the last max bytes of the file. For a 10000-byte file and max 4096, it seeks
    /// to 4096 bytes before the end. The cut may split a multi-byte UTF-8 character, which then
    /// decodes as a replacement character. A missing file or any error gives null.
    /// </summary>
    private static byte[] Tail(string path, int max, string root)
    {
        try
        {
            if (!File.Exists(path)) return null;
            byte[] b;
            using (FileStream f = new FileStream(path, FileMode.Open, FileAccess.Read,
                       FileShare.ReadWrite | FileShare.Delete))
            {
                long len = Math.Min(f.Length, max);
                f.Seek(-len, SeekOrigin.End);
                b = new byte[len];
                int done = 0, r;
                while (done < len && (r = f.Read(b, done, (int)len - done)) > 0) done += r;
            }
            string s = Encoding.UTF8.GetString(b);
            // Occurrences of the game folder path, without its trailing backslash, become
            // "<game>". A drive root such as "C:\" trims to 2 characters and is left alone, so
            // bare drive letters aren't replaced everywhere. The replacement is case-sensitive.
            string bare = root.TrimEnd('\\');
            if (bare.Length > 3) s = s.Replace(bare, "<game>");
            return Encoding.UTF8.GetBytes(s);
        }
        catch { return null; }
    }

    private static string JsonString(string v)
    {
        StringBuilder q = new StringBuilder("\"");
        string s = v ?? "";
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (c == '"' || c == '\\') q.Append('\\').Append(c);
            else if (c < ' ') q.Append("\\u").Append(((int)c).ToString("x4"));
            else q.Append(c);
        }
        return q.Append('"').ToString();
    }

    /// <summary>
    /// Reads a value under HKEY_LOCAL_MACHINE as text. A missing key, a missing value or any error
    /// gives "".
    /// </summary>
    private static string RegStr(string key, string name)
    {
        try
        {
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(key))
            {
                object v = (k == null) ? null : k.GetValue(name);
                return (v == null) ? "" : v.ToString();
            }
        }
        catch { return ""; }
    }

    /// <summary>
    /// MetaBase returns an object that is still open, so the dump fields are appended with leading
    /// commas and the closing brace is added here last. Times are UTC in invariant culture, so the
    /// format does not depend on the user's locale.
    /// </summary>
    private static string CrashMeta(string root, FileInfo fi, string sha)
    {
        StringBuilder m = MetaBase(root);
        m.Append(",\"dump_mtime_utc\":").Append(JsonString(fi.LastWriteTimeUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture)));
        m.Append(",\"dump_size\":").Append(fi.Length);
        m.Append(",\"dump_sha1\":").Append(JsonString(sha));
        m.Append(",\"sent_utc\":").Append(JsonString(DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ",
            System.Globalization.CultureInfo.InvariantCulture)));
        return m.Append('}').ToString();
    }

    /// <summary>
    /// Collects login, version, language, hashes, OS and GPU into a JSON object left open for the
    /// caller to extend. Each lookup that fails leaves its field as "".
    /// </summary>
    private static StringBuilder MetaBase(string root)
    {
        string login = "";
        try
        {
            string dat = Path.Combine(root, "Config", "Log.Dat");
            if (File.Exists(dat))
            {
                // Only the first line of Log.Dat, read with the system default encoding, is used.
                // It is cut down to ASCII letters, digits, '_', '-' and '.', and to at most 32
                // characters.
                string line = File.ReadAllText(dat, Encoding.Default).Split(new char[] { '\r', '\n' })[0].Trim();
                StringBuilder sb = new StringBuilder();
                foreach (char c in line)
                    if (sb.Length < 32 && ((char.IsLetterOrDigit(c) && c < 128) || c == '_' || c == '-' || c == '.'))
                        sb.Append(c);
                login = sb.ToString();
            }
        }
        catch { }
        const string osKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        // Missing registry values leave extra spaces inside the string; Trim only removes the
        // outer ones.
        string osver = (RegStr(osKey, "ProductName") + " " + RegStr(osKey, "DisplayVersion")
            + " build " + RegStr(osKey, "CurrentBuild") + "." + RegStr(osKey, "UBR")).Trim();
        string windows = osver + (Environment.Is64BitOperatingSystem ? " x64" : " x86");
        List<string> gpus = new List<string>();
        try
        {
            const string adapters = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";
            // Scans subkeys 0000 to 0007 of the display adapter device class. A subkey without
            // DriverDesc gives "" and is skipped, and identical description and version pairs are
            // listed once.
            for (int i = 0; i < 8; i++)
            {
                string desc = RegStr(adapters + @"\" + i.ToString("0000"), "DriverDesc");
                if (desc.Length == 0) continue;
                desc += " " + RegStr(adapters + @"\" + i.ToString("0000"), "DriverVersion");
                if (!gpus.Contains(desc)) gpus.Add(desc);
            }
        }
        catch { }
        string exeMd5 = "";
        try
        {
            // MD5 of the game executable and, below, of the launcher itself; an unreadable file
            // leaves the hash empty.
            using (MD5 m = MD5.Create())
            using (FileStream f = File.OpenRead(Path.Combine(root, ExeName)))
                exeMd5 = BitConverter.ToString(m.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
        }
        catch { }
        string selfMd5 = "";
        try
        {
            using (MD5 m = MD5.Create())
            using (FileStream f = File.OpenRead(Application.ExecutablePath))
                selfMd5 = BitConverter.ToString(m.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
        }
        catch { }
        string gameLang = "";
        try { gameLang = CurrentGameLang(); } catch { }
        StringBuilder meta = new StringBuilder("{");
        meta.Append("\"login\":").Append(JsonString(login));
        meta.Append(",\"game_version\":").Append(JsonString(LocalVersion(root)));
        meta.Append(",\"variant\":").Append(JsonString(LocalVariant(root)));
        meta.Append(",\"game_lang\":").Append(JsonString(gameLang));
        meta.Append(",\"launcher\":").Append(JsonString(LauncherVersion));
        meta.Append(",\"launcher_md5\":").Append(JsonString(selfMd5));
        meta.Append(",\"exe_md5\":").Append(JsonString(exeMd5));
        meta.Append(",\"windows\":").Append(JsonString(windows));
        meta.Append(",\"gpu\":").Append(JsonString(string.Join(" | ", gpus.ToArray())));
        return meta;
    }

    /// <summary>
    /// PACK-mode installs, and folders with no install record that need a full install, are handled
    /// by UpdateCore instead of per-file checks.
    /// </summary>
    static void VerifyFilesCore(string root)
    {
        root = LauncherPaths.Root(root);
        installRoot = root;
        InstallRecord current = LauncherInstall.Read(root);
        if (current != null && current.Mode == "PACK")
        {
            UpdateCore(root);
            return;
        }
        if (current == null && NeedsFullInstall(root))
        {
            UpdateCore(root);
            return;
        }
        variant = LocalVariant(root);
        phase = "check"; mood = "";
        Status("checking", "");
        Safe(() => form.Invalidate());
        string body = null;
        bool missing = false;
        List<string> bases = new List<string>();
        // PatchUrl is tried first, then each mirror not already listed, compared without regard to
        // case.
        List<string> candidates = new List<string> { PatchUrl };
        foreach (string host in Mirrors)
            if (!candidates.Exists(delegate (string x) { return string.Equals(x, host, StringComparison.OrdinalIgnoreCase); }))
                candidates.Add(host);
        // The first host to return 200 supplies the manifest and verifyBase. -1 adds the host to
        // deadMirrors, which is shared state, so later calls skip it too. 404 only sets missing;
        // any other code just moves to the next host.
        foreach (string host in candidates)
        {
            if (deadMirrors.Contains(host)) continue;
            string manifest = host + "/nx/" + variant + "/manifest.txt" + NoCache();
            string txt;
            int code = HttpGet(manifest, 15000, out txt);
            NetLog("manifest " + host + " -> " + code);
            if (code == -1) { deadMirrors.Add(host); continue; }
            if (code == 404) { missing = true; continue; }
            if (code != 200) continue;
            body = txt;
            verifyBase = host + "/nx/" + variant + "/files/";
            break;
        }
        // Download bases are all hosts not marked dead, including those that answered 404 or
        // another error.
        foreach (string host in candidates)
        {
            if (!deadMirrors.Contains(host))
                bases.Add(host + "/nx/" + variant + "/files/");
        }
        // When no manifest came back but some host said 404, the manifest is treated as empty:
        // there is no work, but the pending-install check below still runs.
        if (body == null && missing) { body = ""; verifyBase = NxUrl(variant) + "/files/"; }
        if (body == null)
        {
            // With no manifest at all, the launcher shows a warning and still allows playing.
            Status("noupd", ""); mood = "warn"; phase = "ready"; canPlay = true;
            Safe(() => form.Invalidate());
            return;
        }
        // Each manifest line is the SHA-1, the size and the relative path, separated by tabs.
        // Blank lines, '#' lines and lines with fewer than 3 fields are skipped. totalFiles is
        // counted first so progress has a total before any work starts.
        LauncherInstall.BeginVerify(root, body); string[] lines = body.Replace("\r\n", "\n").Split(new char[] { '\n' });
        foreach (string line in lines)
        {
            string entry = line.Trim();
            if (entry.Length == 0 || entry.StartsWith("#")) continue;
            string[] p = entry.Split(new char[] { '\t' });
            if (p.Length >= 3) totalFiles++;
        }
        Safe(() => form.Invalidate());
        List<string[]> work = new List<string[]>();
        foreach (string line in lines)
        {
            string entry = line.Trim();
            if (entry.Length == 0 || entry.StartsWith("#")) continue;
            string[] p = entry.Split(new char[] { '\t' });
            if (p.Length < 3) continue;
            // The hash is upper-cased because it is compared case-sensitively with Sha1 results.
            work.Add(new string[] { p[0].Trim().ToUpperInvariant(), p[1].Trim(), p[2].Trim() });
        }
        int nextItem = -1, processed = 0;
        // A path that LauncherPaths rejects counts as a failure. An existing file is kept when its
        // length and hash match; the length is checked first so that only same-size files are
        // hashed, and a size that won't parse forces a new download. processed counts files
        // checked, not files downloaded.
        Action<string[]> verifyOne = delegate (string[] item)
        {
            string sha = item[0], size = item[1], rel = item[2];
            string dstFile;
            try { dstFile = LauncherInstall.PayloadPath(root, rel); }
            catch (Exception bad)
            {
                Interlocked.Increment(ref failedFiles);
                LauncherDiagnostics.Record("verify-path", bad.Message, null);
                return;
            }
            bool needs = true;
            if (File.Exists(dstFile))
            {
                try { needs = new FileInfo(dstFile).Length != long.Parse(size) || Sha1(dstFile) != sha; }
                catch { needs = true; }
            }
            doneFiles = Interlocked.Increment(ref processed);
            if (!needs) { Safe(() => form.Invalidate()); return; }
            try
            {
                string dstDir = Path.GetDirectoryName(dstFile);
                if (!string.IsNullOrEmpty(dstDir)) LauncherFiles.MakeDirectory(root, dstDir);
                LauncherPaths.CheckAbsolute(dstFile + ".part");
                // Downloads go to a uniquely named ".part" file beside the target, which replaces
                // the real file only after its hash matches.
                string tmp = LauncherFiles.Unique(dstFile, ".part");
                bool verified = false;
                Exception lastError = null;
                // verifyBase is tried first, then every other live base. A download whose SHA-1
                // differs is deleted and the next host is tried.
                List<string> downloadBases = new List<string> { verifyBase };
                foreach (string host in bases)
                    if (host != verifyBase) downloadBases.Add(host);
                foreach (string host in downloadBases)
                {
                    try
                    {
                        long exactLength;
                        if (!long.TryParse(size, out exactLength) || exactLength < 0)
                            throw new InvalidDataException("Invalid file length in manifest.");
                        // Hosts for which FastHost is true go through cloudNetwork's ranged
                        // download; all others use patchNetwork.
                        bool downloaded = FastHost(host)
                            ? cloudNetwork.DownloadRanged(host + EscapePath(rel), tmp,
                                  exactLength, null, 1, dstFile, 4194304L, 4)
                            : patchNetwork.Download(host + EscapePath(rel), tmp, exactLength,
                                  null, 1, dstFile);
                        if (!downloaded)
                            throw new IOException("File download failed.");
                        if (Sha1(tmp) == sha) { verified = true; break; }
                        LauncherFiles.DeleteFile(root, tmp);
                    }
                    catch (Exception fe)
                    {
                        lastError = fe;
                        try { LauncherFiles.DeleteFile(root, tmp); } catch { }
                    }
                }
                // If any attempt threw, the last exception is rethrown and reported by the outer
                // catch. If every download finished but none matched the hash, the file is counted
                // as failed here.
                if (!verified)
                {
                    if (lastError != null) throw lastError;
                    Interlocked.Increment(ref failedFiles); StatusRaw(t("errors") + ": " + rel);
                    Safe(() => form.Invalidate());
                    return;
                }
                Replace(tmp, dstFile);
                LauncherFiles.DeleteFile(root, tmp);
                Interlocked.Increment(ref updatedFiles); StatusRaw(t("updated") + ": " + rel);
            }
            catch (Exception error) { Interlocked.Increment(ref failedFiles); StatusRaw(rel + " — " + error.Message); }
            Safe(() => form.Invalidate());
        };
        List<Thread> workers = new List<Thread>();
        // Uses CloudThreads if any base is fast, else DlThreads, capped by the number of items and
        // never below 1. With 3 items and 8 threads, 3 workers start; with 0 items, one worker
        // starts and exits at once.
        for (int i = 0; i < Math.Max(1, Math.Min(bases.Exists(FastHost) ? CloudThreads : DlThreads, work.Count)); i++)
        {
            Thread th = new Thread(delegate ()
            {
                int idx;
                // nextItem starts at -1, so the first Increment returns 0 and each index is handed
                // to exactly one worker.
                while ((idx = Interlocked.Increment(ref nextItem)) < work.Count)
                {
                    try { verifyOne(work[idx]); }
                    catch (Exception ex)
                    {
                        Interlocked.Increment(ref failedFiles);
                        LauncherDiagnostics.Record("verify", ex.ToString(), null);
                    }
                }
            }) { IsBackground = true };
            workers.Add(th);
            th.Start();
        }
        // Every worker is joined before the summary, so the counters are final when they are read.
        foreach (Thread th in workers) th.Join();
        // With no failures but an install still pending, RecoverIfComplete must succeed, or it
        // counts as one failure.
        if (failedFiles == 0 && LauncherInstall.IsPending(root)
            && !LauncherInstall.RecoverIfComplete(root))
            failedFiles++;
        if (failedFiles > 0) { mood = "err"; StatusRaw(t("checked") + " " + totalFiles + ", " + t("updated").ToLower() + " " + updatedFiles + ", " + t("errors") + " " + failedFiles + "  " + t("av")); }
        else if (updatedFiles > 0) StatusRaw(t("checked") + " " + totalFiles + ", " + t("updated").ToLower() + " " + updatedFiles);
        else Status("ready", "");
        phase = "ready"; canPlay = true;
        Safe(() => form.Invalidate());
    }

    /// <summary>
    /// Escapes each '/'-separated segment while keeping the slashes, so "data/my file.pak" becomes
    /// "data/my%20file.pak". A backslash is escaped as %5C and not treated as a separator.
    /// </summary>
    static string EscapePath(string rel)
    {
        StringBuilder sb = new StringBuilder();
        foreach (string part in rel.Split(new char[] { '/' }))
        {
            if (sb.Length > 0) sb.Append('/');
            sb.Append(Uri.EscapeDataString(part));
        }
        return sb.ToString();
    }

    static void RunGame()
    {
        string dir = LauncherPaths.Root(AppDomain.CurrentDomain.BaseDirectory);
        if (LauncherInstall.IsPending(dir)) { RecoveryStatus(); return; }
        if (FullPending(dir)) { mood = "warn"; Status("fullpending", ""); form.Invalidate(); return; }
        string exe;
        try
        {
            // The executable must resolve inside the game folder and end in ".exe"; otherwise the
            // message is shown and nothing starts.
            exe = LauncherPaths.Inside(dir, ExeName);
            if (!string.Equals(Path.GetExtension(exe), ".exe", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The game target must be an executable file.");
        }
        catch (Exception bad)
        {
            mood = "err"; StatusRaw(bad.Message);
            form.Invalidate();
            return;
        }
        if (!File.Exists(exe)) { mood = "err"; StatusRaw(t("nofiles") + exe); form.Invalidate(); return; }
        Status("running", ""); mood = "";
        form.Invalidate();
        // Update repaints at once, because the waiting below blocks this thread.
        form.Update();
        ApplyGameLang();
        StartResolve();
        // Waits at most 4 seconds for resolution. ApplyServerIp runs with whatever gameIp holds,
        // even if the wait timed out.
        gameIpDone.WaitOne(4000);
        ApplyServerIp(dir, gameIp);
        try
        {
            Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = dir, UseShellExecute = true });
        }
        catch (Exception e)
        {
            // The dialog text combines localized advice, the exception message, any Win32 error
            // code, the HRESULT and the diagnostics text if there is one.
            string diagnostics = LauncherDiagnostics.LaunchFailure(exe, e, null);
            string friendly = lang == "ru"
                ? "Windows не разрешила запуск игры. Защиту отключать не нужно. Передайте журнал поддержке."
                : lang == "es"
                ? "Windows no permitió iniciar el juego. Mantén activada la protección y envía el registro al soporte."
                : "Windows did not allow the game to start. Keep Windows protection enabled and send the log to support.";
            string details = friendly + Environment.NewLine + Environment.NewLine + e.Message;
            Win32Exception native = e as Win32Exception;
            if (native != null) details += Environment.NewLine + "Win32: " + native.NativeErrorCode;
            details += Environment.NewLine + "HRESULT: 0x" + e.HResult.ToString("X8");
            if (diagnostics != null) details += Environment.NewLine + Environment.NewLine + diagnostics;
            mood = "err";
            StatusRaw(t("runfail") + (lang == "ru" ? "Подробности в журнале." : lang == "es" ? "Detalles en el registro." : "Details are in the log."));
            form.Invalidate();
            MessageBox.Show(form, details, t("errors"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        // The launcher exits only after the game process has started.
        Application.Exit();
    }

    /// <summary>
    /// The background flag keeps this thread from holding the process open. Each step swallows its
    /// own exceptions, so DiagCheck still runs when CrashCheck throws.
    /// </summary>
    static void StartCrashCheck()
    {
        try
        {
            crashThread = new Thread(delegate ()
            {
                try { CrashCheck(AppDomain.CurrentDomain.BaseDirectory); } catch { }
                try { DiagCheck(AppDomain.CurrentDomain.BaseDirectory); } catch { }
            }) { IsBackground = true };
            crashThread.Start();
        }
        catch { }
    }
}
