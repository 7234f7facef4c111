/*
 * Collects diagnostic log tails and uploads them, reads and edits the game's key=value config, and
 * runs the full game install. DiagCheck hashes the tail of each log, drops those already sent or
 * sent too recently according to a small state file, gzips a meta.json record plus the tails, and
 * posts the body to each crash URL until one settles it. The config helpers read
 * Config/SoundConfig.dat as lines and match keys case-insensitively. FullInstall wraps
 * FullInstallCore, which picks mirrors, fetches and parses full.txt, compares it with a journal of
 * finished files, checks free space, downloads the rest on worker threads through FullOne, then
 * writes the version and clears the state, journal and leftover part files.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

partial class ATLauncherNX
{
  static void DiagCheck(string root)
  {
    // Held for the whole check so only one caller at a time reads, uploads and rewrites the
    // sent-state file.
    lock (crashLock)
    {
      // Each entry is a report name and a path; the name is the key in the sent-state file and the
      // record name in the upload.
      var logs = new[] {
            new[] { "FXHitch.txt", Path.Combine(root, "FXHitch.txt") },
            new[] { "CameraTrace.txt", Path.Combine(root, "Config", "CameraTrace.txt") }
        };
      var sentPath = Path.Combine(root, DiagState);
      // State lines are "name sha1 ticks"; lines with another field count are dropped, and a read
      // failure leaves this empty so every log counts as unsent.
      var sent = new Dictionary<string, string[]>();
      try
      {
        if (File.Exists(sentPath))
          foreach (var l in File.ReadAllLines(sentPath))
          {
            var p = l.Split(' ');
            if (p.Length == 3) sent[p[0]] = new[] { p[1], p[2] };
          }
      }
      catch
      {
      }
      var missed = new List<string[]>();
      var tails = new Dictionary<string, byte[]>();
      foreach (var log in logs)
        try
        {
          var fi = new FileInfo(log[1]);
          // Missing, empty, or not written for more than 30 days means nothing to report.
          if (!fi.Exists || fi.Length == 0 || DateTime.UtcNow - fi.LastWriteTimeUtc > TimeSpan.FromDays(30)) continue;
          var tail = DiagTail(log[1], root);
          if (tail == null || tail.Length == 0) continue;
          string hash;
          // The hash covers only the trimmed, path-masked tail, so changes earlier in the file do
          // not cause a resend.
          using (var sha = SHA1.Create()) hash = BitConverter.ToString(sha.ComputeHash(tail)).Replace("-", "").ToLowerInvariant();
          string[] last;
          // A log is skipped when its hash equals the last one sent, or when the last send was
          // less than DiagMinGap ago; an unparsable tick value does not block sending.
          if (sent.TryGetValue(log[0], out last))
          {
            if (last[0] == hash) continue;
            long ticks;
            if (long.TryParse(last[1], out ticks) && DateTime.UtcNow.Ticks - ticks < DiagMinGap.Ticks) continue;
          }
          // Fields are name, tail hash, whole file size and last write time in ISO UTC, read back
          // by position when the JSON is built.
          missed.Add(new[] { log[0], hash, fi.Length.ToString(CultureInfo.InvariantCulture), fi.LastWriteTimeUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture) });
          tails[log[0]] = tail;
        }
        catch
        {
        }
      if (missed.Count == 0) return;
      // The builder from MetaBase is extended and closed with '}' below, so it must come back as
      // an open JSON object.
      var json = MetaBase(root);
      json.Append(",\"kind\":\"diag\"");
      json.Append(",\"screens\":").Append(JsonString(ScreensInfo()));
      json.Append(",\"game_resolution\":").Append(JsonString(GameResolution(root)));
      json.Append(",\"files\":[");
      for (var i = 0; i < missed.Count; i++)
        json.Append(i > 0 ? "," : "").Append("{\"name\":").Append(JsonString(missed[i][0])).Append(",\"sha1\":").Append(JsonString(missed[i][1])).Append(",\"file_size\":").Append(missed[i][2]).Append(",\"tail_size\":").Append(tails[missed[i][0]].Length).Append(",\"mtime_utc\":").Append(JsonString(missed[i][3])).Append('}');
      json.Append(']');
      json.Append(",\"sent_utc\":").Append(JsonString(DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)));
      var meta = json.Append('}').ToString();
      byte[] body;
      using (var buffer = new MemoryStream())
      {
        // leaveOpen keeps the buffer usable after the gzip stream is disposed, and that dispose
        // flushes the last block before ToArray.
        using (var gz = new GZipStream(buffer, CompressionLevel.Optimal, true))
        {
          // The body is the "AOCR1\n" marker, then the meta.json record, then one record per log
          // in the order of missed.
          var magic = Encoding.ASCII.GetBytes("AOCR1\n");
          gz.Write(magic, 0, magic.Length);
          CrashRec(gz, "meta.json", Encoding.UTF8.GetBytes(meta));
          foreach (var m in missed) CrashRec(gz, m[0], tails[m[0]]);
        }
        body = buffer.ToArray();
      }
      // An oversized body counts as handled without posting, so it is recorded as sent and not
      // rebuilt on every run until the log changes.
      var handled = body.Length > CrashMaxBody;
      if (!handled) foreach (var url in CrashUrls())
        {
          int code = CrashPost(url, body, "diag");
          NetLog("diag " + url + " -> " + code);
          // Any 2xx or a 400, 413 or 415 ends the loop and records the logs as sent; 401 and 429
          // stop trying further URLs without recording, so a later call retries; other codes move
          // on to the next URL.
          if ((code >= 200 && code < 300) || code == 400 || code == 413 || code == 415) { handled = true; break; }
          if (code == 401 || code == 429) break;
        }
      if (handled)
        try
        {
          // Entries for logs not sent this round stay as they were read.
          foreach (var m in missed) sent[m[0]] = new[] { m[1], DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture) };
          var lines = new List<string>();
          foreach (var p in sent) lines.Add(p.Key + " " + p.Value[0] + " " + p.Value[1]);
          File.WriteAllLines(sentPath, lines.ToArray());
        }
        catch
        {
        }
    }
  }

  /// <summary>
  /// Reads at most DiagMaxTail bytes from the end, sharing the file so the game can keep writing or
  /// deleting it. When the file is longer, the partial first line is dropped: a 12-byte file
  /// "aaaa\nbbbb\ncc" with a limit of 8 gives "\nbbbb\ncc", trimmed to "bbbb\ncc". Returns null on
  /// a short read or when a cut tail has no newline.
  /// </summary>
  static byte[] DiagTail(string path, string root)
  {
    byte[] raw;
    using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
    {
      var n = Math.Min(fs.Length, DiagMaxTail);
      var cut = fs.Length > n;
      // n never exceeds the length, so the seek stays at or after the start.
      fs.Seek(-n, SeekOrigin.End);
      raw = new byte[n];
      var got = 0;
      int c;
      while (got < n && (c = fs.Read(raw, got, (int)n - got)) > 0) got += c;
      // Fewer bytes than expected means the file shrank during the read; the caller skips the log.
      if (got != n) return null;
      if (cut)
      {
        var nl = Array.IndexOf(raw, (byte)10);
        if (nl < 0) return null;
        var trimmed = new byte[raw.Length - nl - 1];
        Array.Copy(raw, nl + 1, trimmed, 0, trimmed.Length);
        raw = trimmed;
      }
    }
    var txt = Encoding.UTF8.GetString(raw);
    // Trailing backslashes are removed so the root matches inside longer paths; a root of three
    // characters or fewer, such as C: after trimming, is left in the text.
    var bare = root.TrimEnd('\\');
    if (bare.Length > 3) txt = txt.Replace(bare, "<game>");
    return Encoding.UTF8.GetBytes(txt);
  }
  static string ScreensInfo()
  {
    try
    {
      var sc = new List<string>();
      // Each screen gives e.g. "1920x1080@0,0 primary bpp32"; screens are joined with " | ", and
      // any failure gives an empty string.
      foreach (var s in Screen.AllScreens) sc.Add(s.Bounds.Width + "x" + s.Bounds.Height + "@" + s.Bounds.X + "," + s.Bounds.Y + (s.Primary ? " primary" : "") + " bpp" + s.BitsPerPixel);
      return string.Join(" | ", sc.ToArray());
    }
    catch
    {
      return "";
    }
  }
  static string GameResolution(string root)
  {
    try
    {
      var snd = Path.Combine(root, "Config", "SoundConfig.dat");
      if (!File.Exists(snd)) return "";
      var raw = File.ReadAllLines(snd, Encoding.Default);
      // Resolution=1280x720 with FullScreenMode=1 gives "1280x720 fullscreen"; a missing
      // resolution shows "?", and any mode other than "1" reads as window.
      return (CfgGet(raw, "Resolution") ?? "?") + (CfgGet(raw, "FullScreenMode") == "1" ? " fullscreen" : " window");
    }
    catch
    {
      return "";
    }
  }

  // ---------------- game configuration and language ----------------
  // Config/SoundConfig.dat: "Key=Value" lines (Resolution, FullScreenMode, Language).
  static string CfgFile() { return Path.Combine(installRoot, "Config", "SoundConfig.dat"); }
  /// <summary>
  /// Matches on the trimmed text before the first '=', ignoring case; a line with no '=' or
  /// starting with '=' never matches.
  /// </summary>
  static bool CfgIs(string line, string key)
  {
    var eq = line.IndexOf('=');
    return eq > 0 && line.Substring(0, eq).Trim().Equals(key, StringComparison.OrdinalIgnoreCase);
  }
  static string CfgGet(string[] lines, string key)
  {
    // The first matching line wins, and its value is the trimmed text after the first '='.
    foreach (var l in lines) if (CfgIs(l, key)) return l.Substring(l.IndexOf('=') + 1).Trim();
    return null;
  }
  static string[] CfgLines()
  {
    // A missing or unreadable file gives an empty array, so every lookup returns null.
    try { return File.ReadAllLines(CfgFile(), Encoding.Default); } catch { return new string[0]; }
  }
  // Sets one key and keeps every other line; creates Config/ and the file when missing.
  static void CfgSet(string key, string value)
  {
    var lines = new List<string>(File.Exists(CfgFile()) ? File.ReadAllLines(CfgFile(), Encoding.Default) : new string[0]);
    var i = lines.FindIndex(l => CfgIs(l, key));
    // Only the first matching line is replaced; later duplicates stay, and the written key takes
    // the casing passed in.
    if (i >= 0) lines[i] = key + "=" + value; else lines.Add(key + "=" + value);
    Directory.CreateDirectory(Path.GetDirectoryName(CfgFile()));
    File.WriteAllLines(CfgFile(), lines.ToArray(), Encoding.Default);
  }
  /// <summary>
  /// Any other code, null included, falls back to "en".
  /// </summary>
  static string LangOf(string code) { return code == "RUS" ? "ru" : code == "SPA" ? "es" : "en"; }
  static string UiLangCode() { return lang == "ru" ? "RUS" : lang == "es" ? "SPA" : "ESP"; }
  static string CurrentGameLang()
  {
    var v = CfgGet(CfgLines(), "Language");
    // Returns the spelling stored in GameLangs when the config value matches one of its values
    // ignoring case; otherwise the code taken from the UI language.
    foreach (var kv in GameLangs) if (string.Equals(kv.Value, v, StringComparison.OrdinalIgnoreCase)) return kv.Value;
    return UiLangCode();
  }
  // The game starts in the language the header shows.
  static void ApplyGameLang()
  {
    // A write failure is recorded instead of thrown, so install and launch go on.
    try { CfgSet("Language", UiLangCode()); }
    catch (Exception e) { LauncherDiagnostics.Record("game-lang", e.Message); }
  }
  /// <summary>
  /// Offers the presets that fit the primary screen, always keeping 1024x768 so the list is never
  /// empty; on a 1366x768 screen that gives 1024x768, 1280x720 and 1366x768. A configured size
  /// outside the list, such as 2560x1440, is appended and selected, and a missing or malformed
  /// value leaves index 0.
  /// </summary>
  static void LoadSettings()
  {
    var cfg = CfgLines();
    var screen = Screen.PrimaryScreen.Bounds;
    var list = new List<int[]>();
    foreach (var r in new[] { new[] { 1024, 768 }, new[] { 1280, 720 }, new[] { 1366, 768 }, new[] { 1600, 900 }, new[] { 1920, 1080 } })
      if (list.Count == 0 || (r[0] <= screen.Width && r[1] <= screen.Height)) list.Add(r);
    resIdx = 0;
    var m = Regex.Match(CfgGet(cfg, "Resolution") ?? "", "^([0-9]{1,5})x([0-9]{1,5})$");
    if (m.Success)
    {
      // The pattern allows at most five digits, so int.Parse cannot overflow here.
      int w = int.Parse(m.Groups[1].Value), h = int.Parse(m.Groups[2].Value);
      resIdx = list.FindIndex(r => r[0] == w && r[1] == h);
      if (resIdx < 0) { list.Add(new[] { w, h }); resIdx = list.Count - 1; }
    }
    ResList = list.ToArray();
    fullScreen = CfgGet(cfg, "FullScreenMode") == "1";
  }

  static bool FullPending(string root)
  {
    // A failed check counts as pending.
    try { return File.Exists(Path.Combine(root, FullState)); } catch { return true; }
  }
  /// <summary>
  /// A state file means an unfinished install to resume; a local version or the game executable
  /// means installed; nxsetup.txt forces an install; otherwise only a folder holding nothing but
  /// launcher content qualifies, and any error answers no.
  /// </summary>
  static bool NeedsFullInstall(string root)
  {
    try
    {
      if (File.Exists(Path.Combine(root, FullState))) return true;
      if (LocalVersion(root) != null || File.Exists(Path.Combine(root, ExeName))) return false;
      if (File.Exists(Path.Combine(root, "nxsetup.txt"))) return true;
      // Any folder other than Config, the full-install work folder or the launcher's own
      // nxlauncher-backup, or any file not named like the launcher's own, means the folder holds
      // something else and a full install is not started there.
      foreach (var d in Directory.GetDirectories(root))
      {
        var n = Path.GetFileName(d).ToLowerInvariant();
        if (n != "config" && n != FullWork && n != "nxlauncher-backup") return false;
      }
      foreach (var f in Directory.GetFiles(root))
      {
        var n = Path.GetFileName(f).ToLowerInvariant();
        if (!n.StartsWith("nx") && !n.StartsWith("atlauncher_nx")) return false;
      }
      return true;
    }
    catch
    {
      return false;
    }
  }
  static bool FastHost(string url)
  {
    return false;
  }
  /// <summary>
  /// Compares a lowercase, forward-slash path with no leading slash against the launcher's own
  /// files, the mirror cache, the work folder and the nxupdate tree, so these are never counted or
  /// replaced.
  /// </summary>
  static bool FullSkip(string rel)
  {
    var n = rel.Replace('\\', '/').TrimStart('/');
    var l = n.ToLowerInvariant();
    return l == "atlauncher_nx.exe" || l == "nxversion.txt" || l == "nxvariant.txt" || l == MirrorsCache || l == "nxsetup.txt" || l.StartsWith(FullWork) || l == LauncherInstall.Marker || l == "nxupdate" || l.StartsWith("nxupdate/");
  }

  /// <summary>
  /// "# version 1.2.3" sets the version and other '#' lines are ignored. Data lines are
  /// tab-separated SHA-1, size of zero or more, relative path and an optional "once":
  /// "&lt;sha&gt;\t1024\tData\\a.bin\tonce" gives an uppercase Sha, Size 1024, Rel "Data/a.bin" and
  /// Once true. A malformed line, a path repeated ignoring case, or a missing version rejects the
  /// whole list.
  /// </summary>
  static List<FullFile> ParseFull(string text, out string version)
  {
    version = null;
    var files = new List<FullFile>();
    var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    var rxSha = new Regex("^[0-9A-Fa-f]{40}$");
    var rxVer = new Regex("^[0-9]{1,9}\\.[0-9]{1,9}\\.[0-9]{1,9}$");
    var body = (text ?? "").TrimStart('\uFEFF').Replace("\r\n", "\n");
    foreach (var raw in body.Split('\n'))
    {
      var line = raw.Trim();
      if (line.Length == 0) continue;
      if (line.StartsWith("#"))
      {
        var h = line.Substring(1).Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        if (h.Length == 2 && h[0].ToLowerInvariant() == "version" && rxVer.IsMatch(h[1])) version = h[1];
        continue;
      }
      var fields = raw.TrimEnd('\r').Split('\t');
      long sz;
      if (fields.Length < 3 || !rxSha.IsMatch(fields[0].Trim()) || !long.TryParse(fields[1].Trim(), out sz) || sz < 0 || fields[2].Trim().Length == 0)
        throw new InvalidDataException("Invalid full.txt line.");
      var rel = fields[2].Trim().Replace('\\', '/');
      if (!seen.Add(rel)) throw new InvalidDataException("Duplicate path in full.txt.");
      files.Add(new FullFile { Sha = fields[0].Trim().ToUpperInvariant(), Size = sz, Rel = rel, Once = fields.Length > 3 && fields[3].Trim().ToLowerInvariant() == "once" });
    }
    if (version == null) throw new InvalidDataException("full.txt has no version.");
    return files;
  }
  /// <summary>
  /// Unless EnvPatchUrl is set, tries each mirror's nx/mirrors.txt and then the API list; the first
  /// 200 response with at least one entry becomes the live list, is cached, and sets GameHost
  /// unless EnvGameHost names a host or IP. The result holds live entries first, then built-in
  /// mirrors not already present ignoring case.
  /// </summary>
  static List<string> FullMirrorOrder(string root)
  {
    var live = new List<string>();
    if (EnvPatchUrl == null)
    {
      var lists = new List<string>();
      foreach (var m in Mirrors) lists.Add(m + "/nx/mirrors.txt");
      lists.Add(ApiUrl + "/launcher_mirrors.txt");
      foreach (var l in lists)
      {
        string body;
        var st = HttpGet(l + NoCache(), 8000, out body);
        NetLog("full list " + l + " -> " + st);
        if (st != 200) continue;
        var listed = new List<string>();
        var host = DefaultGameHost;
        if (ParseNetList(body, listed, ref host) == 0) continue;
        try
        {
          var cache = Path.Combine(root, MirrorsCache);
          // Normalized to LF with one trailing newline so unchanged content is not rewritten.
          var n = body.Replace("\r\n", "\n").Trim() + "\n";
          if (!File.Exists(cache) || File.ReadAllText(cache, Encoding.UTF8) != n) File.WriteAllText(cache, n, new UTF8Encoding(false));
        }
        catch
        {
        }
        if (!IsHostOrIp(EnvGameHost)) GameHost = host;
        live = listed;
        break;
      }
    }
    var order = new List<string>(live);
    foreach (var m in Mirrors) if (!order.Exists(x => string.Equals(x, m, StringComparison.OrdinalIgnoreCase))) order.Add(m);
    return order;
  }
  /// <summary>
  /// Journal lines are "SHA\tsize\trel"; a later line for a path overrides an earlier one, and a
  /// read error clears everything so every file is checked again.
  /// </summary>
  static Dictionary<string, string> ReadFullJournal(string root)
  {
    var done = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    try
    {
      var path = Path.Combine(root, FullDone);
      if (File.Exists(path)) foreach (var l in File.ReadAllLines(path, Encoding.UTF8))
          {
            var fields = l.Split('\t');
            if (fields.Length == 3) done[fields[2]] = fields[0].ToUpperInvariant() + "\t" + fields[1];
          }
    }
    catch
    {
      done.Clear();
    }
    return done;
  }
  /// <summary>
  /// A deferral pauses the update without an error message; any other exception is recorded and
  /// shown; both disable play and return false.
  /// </summary>
  static bool FullInstall(string root)
  {
    try
    {
      return FullInstallCore(root);
    }
    catch (PatchDeferredException)
    {
      PauseUpdate();
      canPlay = false;
      return false;
    }
    catch (Exception e)
    {
      LauncherDiagnostics.Record("full-install", e.ToString(), null);
      totalFiles = 0;
      mood = "err";
      StatusRaw(t("errors") + ": " + e.Message + "  " + t("fullfail"));
      phase = "ready";
      canPlay = false;
      Safe(delegate { form.Invalidate(); });
      return false;
    }
  }
  static bool FullInstallCore(string root)
  {
    phase = "check";
    mood = "";
    Status("fullprep", "");
    Safe(delegate { form.Invalidate(); });
    try { SetupServicePoints(); } catch { }
    variant = LocalVariant(root);
    var mirrors = FullMirrorOrder(root);

    List<FullFile> list = null;
    string ver = null, baseUrl = null;
    var srcList = Environment.GetEnvironmentVariable("AO_FULL_LIST");
    if (!string.IsNullOrEmpty(srcList))
    {
      list = ParseFull(File.ReadAllText(srcList, Encoding.UTF8), out ver);
      baseUrl = mirrors[0];
    }
    else foreach (var m in mirrors)
      {
        // Mirrors answering -1 are marked dead, skipped for the list and left out of the download
        // bases; a list that fails to parse is recorded and the next mirror tried, and an empty
        // list also moves on.
        if (deadMirrors.Contains(m)) continue;
        string body;
        var st = HttpGet(m + "/nx/" + variant + "/full.txt" + NoCache(), 60000, out body);
        NetLog("full " + m + " -> " + st);
        if (st == -1) { deadMirrors.Add(m); continue; }
        if (st != 200) continue;
        try
        {
          string listVersion;
          var parsed = ParseFull(body, out listVersion);
          if (parsed.Count == 0) continue;
          list = parsed; ver = listVersion; baseUrl = m; break;
        }
        catch (Exception ex) { LauncherDiagnostics.Record("full-list", m + ": " + ex.Message, null); }
      }
    if (list == null)
    {
      mood = "err";
      Status("fullnone", "");
      phase = "ready";
      canPlay = false;
      Safe(delegate { form.Invalidate(); });
      return false;
    }
    PatchUrl = baseUrl;
    // Every file tries the mirror that supplied the list first, then the other live mirrors in
    // order.
    var bases = new List<string> { baseUrl + "/nx/" + variant + "/files/" };
    foreach (var m in mirrors)
      if (!deadMirrors.Contains(m) && !string.Equals(m, baseUrl, StringComparison.OrdinalIgnoreCase)) bases.Add(m + "/nx/" + variant + "/files/");
    // The state file is written before any download, so an interrupted run is picked up again on
    // the next start.
    LauncherFiles.WriteText(root, LauncherPaths.Inside(root, FullState), "NXFULL1\n" + ver + "\n" + variant + "\n", LauncherPaths.Inside(root, "nxfull/backups"));
    var done = ReadFullJournal(root);
    var todo = new List<FullFile>();
    long total = 0, got = 0, remain = 0;
    int skip = 0;
    foreach (var f in list)
    {
      if (FullSkip(f.Rel)) continue;
      var p = LauncherInstall.PayloadPath(root, f.Rel);
      total += f.Size;
      bool exists = File.Exists(p);
      // A "once" file counts as done whenever it exists, whatever its content; other files are
      // skipped only when the journal holds the same SHA and size and the file on disk has that
      // length.
      if (f.Once && exists) { got += f.Size; skip++; continue; }
      string rec;
      if (exists && done.TryGetValue(f.Rel, out rec) && rec == f.Sha + "\t" + f.Size && new FileInfo(p).Length == f.Size)
      {
        got += f.Size;
        skip++;
      }
      else
      {
        todo.Add(f);
        // Only missing files or files of the wrong length add to the space needed; a same-length
        // file that just needs rechecking does not.
        if (!exists || new FileInfo(p).Length != f.Size) remain += f.Size;
      }
    }
    try
    {
      var free = new DriveInfo(Path.GetPathRoot(root)).AvailableFreeSpace;
      var reserve = 512L * 1024 * 1024;
      // Keeps 512 MiB in reserve: with 3 GiB remaining and 2 GiB free, the message asks for 1.5
      // more GB. A failed drive query is recorded and the install continues.
      if (free < remain + reserve)
      {
        double need = (remain + reserve - free) / 1073741824.0;
        mood = "err";
        StatusRaw(t("fullspace") + need.ToString("0.0", CultureInfo.InvariantCulture) + " " + t("gb"));
        phase = "ready";
        canPlay = false;
        Safe(delegate { form.Invalidate(); });
        return false;
      }
    }
    catch (Exception e) { LauncherDiagnostics.Record("full-space", e.Message, null); }
    totalBytes = total;
    doneBytes = got;
    downloadBaseBytes = 0;
    spBytes = got;
    spTime = DateTime.UtcNow;
    speed = 0;
    totalFiles = skip + todo.Count;
    doneFiles = skip;
    failedFiles = 0;
    phase = "download";
    Status("fullinstall", " " + ver);
    Safe(delegate { form.Invalidate(); });
    // Only the list InstallFullPacks returns goes to the workers.
    todo = InstallFullPacks(root, ver, baseUrl, todo);
    int next = -1, failed = 0;
    object journalLock = new object();
    string backups = LauncherPaths.Inside(root, "nxfull/backups");
    using (var log = new StreamWriter(new FileStream(LauncherPaths.Inside(root, FullDone), FileMode.Append, FileAccess.Write, FileShare.Read), new UTF8Encoding(false)))
    {
      log.AutoFlush = true;
      var threads = new List<Thread>();
      // Threads are min(FullThreads, max(1, count)); with nothing to do, one thread starts and
      // returns at once.
      for (var w = 0; w < Math.Min(FullThreads, Math.Max(1, todo.Count)); w++)
      {
        var th = new Thread(delegate ()
          {
            for (;;)
            {
              // next starts at -1, so the interlocked increment gives each index 0 to Count-1 to
              // exactly one thread.
              var i = Interlocked.Increment(ref next);
              if (i >= todo.Count) return;
              var f = todo[i];
              var ok = false;
              try { ok = FullOne(root, f, bases, backups); }
              catch (Exception e) { LauncherDiagnostics.Record("full-file", f.Rel + ": " + e.Message, null); }
              // The writer is shared, so lines go out under a lock; AutoFlush puts each finished
              // file on disk at once, letting a later run skip it.
              if (ok) lock (journalLock) log.WriteLine(f.Sha + "\t" + f.Size + "\t" + f.Rel);
              else { Interlocked.Increment(ref failed); Interlocked.Increment(ref failedFiles); }
              var finished = Interlocked.Increment(ref doneFiles);
              // Repaints only on every 50th finished file to limit UI calls.
              if (finished % 50 == 0) Safe(delegate { form.Invalidate(); });
            }
          })
        { IsBackground = true };
        threads.Add(th);
        th.Start();
      }
      foreach (var th in threads) th.Join();
    }
    // The state file and journal stay, so the next attempt resumes where this one stopped.
    if (failed > 0)
    {
      mood = "err";
      StatusRaw(t("fullfail") + " (" + failed + " " + t("files") + ")");
      phase = "ready";
      canPlay = false;
      Safe(delegate { form.Invalidate(); });
      return false;
    }
    // The version is written before the state file is removed; journal and work-folder cleanup
    // failures are ignored, but a failure removing the state file reaches FullInstall as an error.
    LauncherFiles.WriteText(root, LauncherPaths.Inside(root, "nxversion.txt"), ver, backups);
    ApplyGameLang();
    try { LauncherFiles.DeleteFile(root, LauncherPaths.Inside(root, FullDone)); } catch { }
    LauncherFiles.DeleteFile(root, LauncherPaths.Inside(root, FullState));
    try { LauncherFiles.DeleteTree(root, LauncherPaths.Inside(root, FullWork)); } catch { }
    try
    {
      // Removes leftover temporary files anywhere under the root whose names end in ".part." and
      // 32 hex digits.
      var part = new Regex("\\.part\\.[0-9a-f]{32}$", RegexOptions.IgnoreCase);
      foreach (var q in Directory.GetFiles(root, "*.part.*", SearchOption.AllDirectories))
        if (part.IsMatch(q)) try { LauncherFiles.DeleteFile(root, q); } catch { }
    }
    catch { }
    gameVersion = ver;
    totalFiles = 0;
    doneFiles = 0;
    lang = LangOf(CurrentGameLang());
    return true;
  }
  /// <summary>
  /// Runs the install outside the normal flow and writes the result, counters, version and mirror
  /// to nxfull_test.txt; a failure writing that file is ignored.
  /// </summary>
  static void FullOnly()
  {
    var root = LauncherPaths.Root(AppDomain.CurrentDomain.BaseDirectory);
    installRoot = root;
    var ok = false;
    try
    {
      LoadNet(root);
      ok = FullInstall(root);
    }
    catch (Exception e)
    {
      statusText = e.ToString();
    }
    try
    {
      File.WriteAllText(Path.Combine(root, "nxfull_test.txt"), (ok ? "OK" : "FAIL") + "\r\n" + statusText + "\r\nfiles " + totalFiles + " done " + doneFiles + " failed " + failedFiles + " bytes " + Interlocked.Read(ref doneBytes) + "/" + totalBytes + " version " + gameVersion + " mirror " + PatchUrl + "\r\n", Encoding.UTF8);
    }
    catch
    {
    }
  }
  static void SetupServicePoints()
  {
    // The connection limit is raised to the largest thread count so parallel downloads are not
    // held to the default per-host limit.
    ServicePointManager.DefaultConnectionLimit = Math.Max(Math.Max(DlThreads, CloudThreads), FullThreads);
    ServicePointManager.Expect100Continue = false;
  }
  static bool FullOne(string root, FullFile f, List<string> bases, string backups)
  {
    var dest = LauncherInstall.PayloadPath(root, f.Rel);
    // A file already of the right length and SHA-1 counts as done and adds its full size to
    // progress.
    if (File.Exists(dest) && new FileInfo(dest).Length == f.Size && Sha1(dest) == f.Sha)
    {
      Interlocked.Add(ref doneBytes, f.Size);
      return true;
    }
    var dir = Path.GetDirectoryName(dest);
    if (!string.IsNullOrEmpty(dir)) LauncherFiles.MakeDirectory(root, dir);
    LauncherPaths.CheckAbsolute(dest + ".part");
    // Each base is tried once, in order; false is returned only after all of them fail.
    for (var tries = 0; tries < bases.Count; tries++)
    {
      var url = bases[tries];
      var net = FastHost(url) ? fastNetwork : patchNetwork;
      // Each attempt downloads to a new unique temp name, which the finally block deletes if it is
      // still there.
      var tmp = LauncherFiles.Unique(dest, ".part");
      long got = 0;
      try
      {
        bool ok = FastHost(url)
          ? net.DownloadRanged(url + EscapePath(f.Rel), tmp, f.Size, delegate (long add) { Interlocked.Add(ref got, add); Interlocked.Add(ref doneBytes, add); }, 2, dest + ".mirror" + tries, 4L * 1024 * 1024, 4)
          : net.Download(url + EscapePath(f.Rel), tmp, f.Size, delegate (long add) { Interlocked.Add(ref got, add); Interlocked.Add(ref doneBytes, add); }, 2, dest + ".mirror" + tries);
        if (!ok) continue;
        if (Sha1(tmp) != f.Sha)
        {
          LauncherDiagnostics.Record("full-sha", f.Rel + " from " + url, null);
          // On a hash mismatch or an exception, the bytes this attempt added are taken back out of
          // doneBytes so a retry does not count them twice.
          Interlocked.Add(ref doneBytes, -Interlocked.Read(ref got));
          continue;
        }
        // A new file is moved into place and its length checked; an existing one goes through
        // Replace with the backups folder.
        if (!File.Exists(dest))
        {
          File.Move(tmp, dest);
          if (new FileInfo(dest).Length != f.Size) throw new IOException("Moved file has a wrong length.");
        }
        else LauncherFiles.Replace(root, tmp, dest, backups);
        return true;
      }
      catch (PatchDeferredException)
      {
        Interlocked.Add(ref doneBytes, -Interlocked.Read(ref got));
      }
      catch (Exception e)
      {
        Interlocked.Add(ref doneBytes, -Interlocked.Read(ref got));
        LauncherDiagnostics.Record("full-file", f.Rel + " " + url + ": " + e.GetType().Name + ": " + e.Message, null);
      }
      finally
      {
        try { if (File.Exists(tmp)) File.Delete(tmp); }
        catch { }
      }
    }
    return false;
  }
  /// <summary>
  /// Returns the file's SHA-256 as uppercase hex with no dashes.
  /// </summary>
  static string FullPackSHA256(string path)
  {
    using (var f = File.OpenRead(path))
      using (var sha = SHA256.Create())
        return BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "");
  }
}
