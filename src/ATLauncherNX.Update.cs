/*
 * Keeps the game install current from a set of HTTP mirrors, resolves the game host's address and
 * can rewrite the server address file. UpdateCore reads the install journal, fetches a version
 * index through ReadIndex, and builds a plan of base and patch packs. Each pack is downloaded in
 * parts by parallel threads, joined and checked against its SHA-1, then extracted entry by entry
 * under the journal. Mirrors, deadMirrors, PatchUrl and GameHost are shared static state that the
 * network helpers read and change as mirrors answer or fail. Progress counters and phase, mood and
 * canPlay feed the form, which is repainted through Safe; Update always starts the host lookup at
 * the end.
 */
using System;
using System.IO;
using System.Text;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Collections.Generic;

partial class ATLauncherNX
{
  /// <summary>
  /// Returns only the mirrors from the downloaded list that Mirrors does not already hold; the
  /// caller decides where to add them. As side effects it saves the list to the mirrors cache and
  /// updates GameHost. It returns an empty list when EnvPatchUrl forces a single mirror, when the
  /// request is not a 200, or when the list yields no mirror URLs, so a list with only a host line
  /// changes nothing.
  /// </summary>
  static List<string> FetchNetList(string root, string url)
  {
    var added = new List<string>();
    if (EnvPatchUrl != null) return added;
    string list;
    // The tick query from NoCache differs on every call, so a proxy cannot hand back an old copy
    // of the list.
    int st = HttpGet(url + NoCache(), 8000, out list);
    NetLog("list " + url + " -> " + st);
    if (st != 200) return added;
    var listed = new List<string>();
    string host = DefaultGameHost;
    // host starts at DefaultGameHost, so a list without a "host" line resets GameHost to the
    // default instead of keeping an earlier value.
    if (ParseNetList(list, listed, ref host) == 0) return added;
    try
    { string cache = Path.Combine(root, MirrorsCache);
      // Line endings and outer whitespace are normalized before comparing, so a cache differing
      // only in CRLF or a trailing newline is not rewritten; any cache read or write error is
      // ignored.
      string clean = list.Replace("\r\n", "\n").Trim() + "\n";
      if (!File.Exists(cache) || File.ReadAllText(cache, Encoding.UTF8) != clean)
        File.WriteAllText(cache, clean, new UTF8Encoding(false)); }
    catch { }
    // A valid host from the environment always wins over the one in the list.
    if (!IsHostOrIp(EnvGameHost)) GameHost = host;
    foreach (var n in listed)
      if (!Mirrors.Exists(x => string.Equals(x, n, StringComparison.OrdinalIgnoreCase)))
        added.Add(n);
    return added;
  }

  // ---------------- network and files ----------------
  static int HttpGet(string url, int timeout, out string body) { return patchNetwork.GetText(url, timeout, out body); }
  /// <summary>
  /// DateTime ticks change on every call, giving each request a distinct URL.
  /// </summary>
  static string NoCache() { return "?t=" + DateTime.UtcNow.Ticks; }
  /// <summary>
  /// Download threads log concurrently, so the lock keeps their records from interleaving.
  /// </summary>
  static void NetLog(string m) { lock (netLogLock) LauncherDiagnostics.Record("net", m); }
  static bool IsHostOrIp(string s)
  {
    // Null or empty gives false; Uri.CheckHostName must classify the text as a DNS name or an IPv4
    // or IPv6 literal, so Basic or Unknown results are rejected.
    if (string.IsNullOrEmpty(s)) return false;
    UriHostNameType kind = Uri.CheckHostName(s);
    return kind == UriHostNameType.Dns || kind == UriHostNameType.IPv4 || kind == UriHostNameType.IPv6;
  }
  // One entry a line: "host NAME", or an absolute http(s) mirror URL; # starts a comment.
  static int ParseNetList(string text, List<string> mirrors, ref string host)
  {
    // Returns the total count of mirrors after parsing, including entries the list already held,
    // which is why callers test it only against zero.
    foreach (string raw in (text ?? "").Replace("\r", "").Split('\n'))
    {
      string line = raw.Trim();
      if (line.Length == 0 || line.StartsWith("#")) continue;
      string[] f = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
      // A host line needs exactly two fields; an invalid host is ignored but the line is still
      // consumed.
      if (f.Length == 2 && f[0].Equals("host", StringComparison.OrdinalIgnoreCase))
      { if (IsHostOrIp(f[1])) host = f[1]; continue; }
      Uri u;
      // Only absolute http or https URLs count; anything else, such as "host a b" with three
      // fields, is skipped.
      if (!Uri.TryCreate(line, UriKind.Absolute, out u) || (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps)) continue;
      string m = line.TrimEnd('/');
      if (!mirrors.Exists(x => string.Equals(x, m, StringComparison.OrdinalIgnoreCase))) mirrors.Add(m);
    }
    return mirrors.Count;
  }
  static void LoadNet(string root)
  {
    // Rebuilds Mirrors from scratch: a forced EnvPatchUrl alone, or else the cached list first and
    // the defaults after it, so cached mirrors are tried first. Here host starts null, so a cache
    // without a host line leaves GameHost as it was.
    Mirrors.Clear();
    string host = null;
    if (EnvPatchUrl != null) Mirrors.Add(EnvPatchUrl.TrimEnd('/'));
    else
    {
      // A missing or unreadable cache is ignored and only the defaults remain.
      try { ParseNetList(File.ReadAllText(Path.Combine(root, MirrorsCache), Encoding.UTF8), Mirrors, ref host); } catch { }
      foreach (string m in DefaultMirrors)
        if (!Mirrors.Exists(x => string.Equals(x, m, StringComparison.OrdinalIgnoreCase))) Mirrors.Add(m);
    }
    if (IsHostOrIp(EnvGameHost)) GameHost = EnvGameHost;
    else if (host != null) GameHost = host;
  }
  static string LocalVersion(string root)
  {
    // A missing, unreadable or blank nxversion.txt gives null, which UpdateCore treats as nothing
    // installed.
    try { string v = File.ReadAllText(Path.Combine(root, "nxversion.txt")).Trim(); return v.Length > 0 ? v : null; }
    catch { return null; }
  }
  static string LocalVariant(string root)
  {
    // Any content other than "sd" in any letter case, or a missing file, selects "hd".
    try { return File.ReadAllText(Path.Combine(root, "nxvariant.txt")).Trim().Equals("sd", StringComparison.OrdinalIgnoreCase) ? "sd" : "hd"; }
    catch { return "hd"; }
  }
  // Dotted versions in numeric order: 1.0.10 comes after 1.0.9.
  static int VerCmp(string a, string b)
  {
    string[] x = a.Split('.'), y = b.Split('.');
    for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
    {
      long p = 0, q = 0;
      // A missing or non-numeric component parses as 0, so "1.0" equals "1.0.0" and "1.x" equals
      // "1.0". For "1.0.10" against "1.0.9", the first difference is at index 2, 10 against 9,
      // giving a positive result.
      if (i < x.Length) long.TryParse(x[i], out p);
      if (i < y.Length) long.TryParse(y[i], out q);
      if (p != q) return p.CompareTo(q);
    }
    return 0;
  }
  static string Sha1(string path) { return LauncherFiles.Hash(path, true); }
  // Both callers run while the install journal exists, which keeps the backups beside its cache.
  static void Replace(string temporary, string destination)
  {
    // The backups go into the directory LauncherInstall.BackupDirectory gives for installRoot.
    LauncherFiles.Replace(installRoot, temporary, destination, LauncherInstall.BackupDirectory(installRoot));
  }
  /// <summary>
  /// PatchUrl is switched by ReadIndex and NextMirrorFor to the mirror that last served an index,
  /// so this URL follows that choice.
  /// </summary>
  static string NxUrl(string v) { return PatchUrl + "/nx/" + v; }
  // Runs a on the UI thread; the headless runs have no form and skip it.
  static void Safe(Action a)
  {
    Form f = form;
    // A missing, disposed or not-yet-created form makes the call a no-op; BeginInvoke only queues
    // the action, and the exception from a form closing between the check and the call is ignored.
    if (f == null || f.IsDisposed || !f.IsHandleCreated) return;
    try { f.BeginInvoke(a); } catch (InvalidOperationException) { }
  }

  static List<Pack> ReadIndex(string v)
  {
    // Iterating a ToArray snapshot keeps enumeration valid while Mirrors grows.
    string root = LauncherPaths.Root(AppDomain.CurrentDomain.BaseDirectory);
    bool noIndex = false; // хоть раз получили честное «индекса нет»
    for (int pass = 0; pass < 2; pass++)
    {
      foreach (string m in Mirrors.ToArray())
      {
        if (deadMirrors.Contains(m)) continue;
        string idx;
        int st = HttpGet(m + "/nx/" + v + "/index.txt" + NoCache(), 10000, out idx);
        NetLog("index " + m + " -> " + st);
        // A -1 status marks the mirror dead for the rest of the run, so both passes and
        // NextMirrorFor skip it.
        if (st == -1) { deadMirrors.Add(m); continue; }
        if (st == 404) { noIndex = true; continue; }
        if (st != 200) continue;
        string vbase = m + "/nx/" + v;
        var found = ParseIndex(idx, vbase);
        // An index with no valid rows counts like a 404: the mirror answered that no packs exist
        // for this variant.
        if (found.Count == 0) { noIndex = true; continue; }
        // The first mirror with usable packs becomes PatchUrl, and its own mirrors.txt is appended
        // for later fallbacks.
        PatchUrl = m;
        Mirrors.AddRange(FetchNetList(root, m + "/nx/mirrors.txt"));
        return found;
      }
      if (pass == 0)
      {
        // When the first pass finds nothing, the launcher-wide list is fetched once; new mirrors
        // go to the front and get a second pass, and without new ones the loop stops.
        var added = FetchNetList(root, ApiUrl + "/launcher_mirrors.txt");
        if (added.Count == 0) break;
        Mirrors.InsertRange(0, added);
      }
    }
    // Any honest "no index" answer yields an empty plan instead of the offline error that
    // UpdateCore reports as no update channel.
    if (noIndex) return new List<Pack>();
    throw new Exception("offline");
  }

  static bool NextMirrorFor(Pack k, string v, HashSet<string> tried)
  {
    // Each mirror is tried at most once per pack, since it is added to tried before its request.
    foreach (string m in Mirrors.ToArray())
    {
      if (tried.Contains(m) || deadMirrors.Contains(m)) continue;
      tried.Add(m);
      string idx;
      int st = HttpGet(m + "/nx/" + v + "/index.txt" + NoCache(), 10000, out idx);
      NetLog("alt index " + m + " -> " + st);
      if (st == -1) { deadMirrors.Add(m); continue; }
      if (st != 200) continue;
      string vbase = m + "/nx/" + v;
      foreach (Pack cand in ParseIndex(idx, vbase))
      {
        // A candidate must match version, hash, part count and size, so parts from the new URL
        // assemble into the same verified zip.
        if (cand.ver != k.ver || cand.sha != k.sha || cand.parts != k.parts || cand.size != k.size) continue;
        k.url = cand.url;
        PatchUrl = m;
        return true;
      }
    }
    return false;
  }

  static bool TryPack(Pack k, string dir, string zip)
  {
    LauncherPaths.Checked(installRoot, dir);
    LauncherPaths.Checked(installRoot, zip);
    // A zip left from an earlier run with the right hash is reused without downloading.
    if (File.Exists(zip) && LauncherFiles.Hash(zip, true) == k.sha) return true;
    if (!DownloadParts(k, dir)) return false;
    netNote = "packcheck";
    Safe(delegate { form.Invalidate(); });
    try
    {
      // The packcheck note shows while Assemble hashes; the finally clears it and restarts the
      // speed measurement from the current byte count.
      if (Assemble(k, dir, zip)) return true;
    }
    finally
    {
      netNote = null;
      RestartSpeed(Interlocked.Read(ref doneBytes));
    }
    // After a hash mismatch the parts are wiped and the directory recreated, so the next mirror
    // starts from no parts; a failed download returns earlier and keeps finished parts for reuse.
    try { LauncherFiles.DeleteTree(installRoot, dir); }
    catch { }
    LauncherFiles.MakeDirectory(installRoot, dir);
    return false;
  }

  static void StartResolve()
  {
    // The exchange lets only the first call start a lookup; later calls return at once.
    if (Interlocked.Exchange(ref resolveStarted, 1) == 1) return;
    string host = GameHost;
    new Thread(delegate ()
    {
      try
      {
        IPAddress literal;
        // An IP literal is used as is; otherwise the first IPv4 address that is neither loopback
        // nor Any is taken, and gameIp stays null if none qualifies.
        if (IPAddress.TryParse(host, out literal)) gameIp = literal.ToString();
        else foreach (IPAddress a in Dns.GetHostAddresses(host))
          if (a.AddressFamily == AddressFamily.InterNetwork &&
              !IPAddress.IsLoopback(a) && !a.Equals(IPAddress.Any)) {
            gameIp = a.ToString();
            break;
          }
      }
      catch (Exception e) { NetLog("resolve " + host + ": " + e.Message); }
      NetLog("resolve " + host + " -> " + (gameIp ?? "none"));
      // The event is set whether or not a usable address was found, so anything waiting on it is
      // released.
      gameIpDone.Set();
    }) { IsBackground = true }.Start();
  }

  static void ApplyServerIp(string root, string ip)
  {
    if (string.IsNullOrEmpty(ip)) return;
    try
    {
      string p = Path.Combine(root, "ServerIP.ndt");
      if (!File.Exists(p)) return;
      // The file is read as UTF-16LE and split on \n only, so each line may still end in \r.
      string text = File.ReadAllText(p, Encoding.Unicode);
      string[] lines = text.Split('\n');
      int hdr = -1;
      for (int i = 0; i < lines.Length; i++)
        if (lines[i].TrimStart().StartsWith("ServerDNS1", StringComparison.OrdinalIgnoreCase))
        { hdr = i; break; }
      if (hdr < 0) return;
      var dirty = false;
      for (int i = hdr + 1; i < lines.Length; i++)
      {
        // The \r is removed so the trailing group cannot capture it, then restored when the line
        // is rebuilt.
        string line = lines[i].TrimEnd('\r');
        if (line.Trim().StartsWith("<End>", StringComparison.OrdinalIgnoreCase)) break;
        Match m = Regex.Match(line, @"^(\s*)(\S+)(\s+)(\S+)(.*)$");
        if (!m.Success) continue;
        if (m.Groups[2].Value != ip || m.Groups[4].Value != ip)
        {
          string rebuilt = m.Groups[1].Value + ip + m.Groups[3].Value + ip +
                           m.Groups[5].Value;
          lines[i] = rebuilt + (lines[i].EndsWith("\r") ? "\r" : "");
          dirty = true;
        }
      }
      // The file is rewritten only when some line actually changed.
      if (!dirty) return;
      File.WriteAllText(p, string.Join("\n", lines),
        new UnicodeEncoding(false, true)); // что было — UTF-16LE с BOM
      NetLog("ServerIP.ndt -> " + ip);
    }
    catch (Exception e) { NetLog("ServerIP.ndt: " + e.Message); }
  }

  static List<Pack> ParseIndex(string idx, string baseUrl)
  {
    var r = new List<Pack>();
    // Rows are tab-separated as kind, version, part count, size and SHA-1; the part URL is the
    // version folder plus a three-digit part number.
    string[] lines = idx.Replace("\r\n", "\n").Split('\n');
    foreach (string raw in lines)
    {
      var f = raw.Trim().Split('\t');
      if (f.Length < 5) continue; // битая строка пропускается
      if (f[0] != "base" && f[0] != "patch") continue;
      var k = new Pack { kind = f[0], ver = f[1],
        sha = f[4].Trim().ToUpperInvariant(), url = baseUrl + "/" + f[1] + "/" };
      if (!int.TryParse(f[2], out k.parts) || !long.TryParse(f[3], out k.size))
        continue;
      // A pack is kept only if its part count matches its size split into PartSize pieces:
      // with PartSize 100 and size 250, (250-1)/100+1 = 3 parts. A row that disagrees is
      // dropped instead of failing later in DownloadParts or PartLen.
      if (!Regex.IsMatch(k.ver, @"^\d{1,9}\.\d{1,9}\.\d{1,9}$") ||
          !Regex.IsMatch(k.sha, @"^[0-9A-F]{40}$") || k.size <= 0 || k.parts <= 0 ||
          (k.size - 1) / PartSize + 1 != k.parts)
        continue;
      r.Add(k);
    }
    return r;
  }

  static void Update(string root)
  {
    // The finally starts the host lookup even when UpdateCore returns early or throws.
    try { UpdateCore(root); }
    finally { StartResolve(); }
  }
  static void UpdateCore(string root)
  {
    root = LauncherPaths.Root(root);
    installRoot = root;
    InstallRecord pending;
    try
    {
      // A journal whose pack turns out complete is finalized and dropped; a VERIFY journal diverts
      // to file verification instead of updating.
      pending = LauncherInstall.Read(root);
      if (pending != null && LauncherInstall.RecoverIfComplete(root)) pending = null;
      if (pending != null && pending.Mode == "VERIFY") { VerifyFiles(root); return; }
    }
    catch (Exception ex)
    {
      // An unreadable or unrecoverable journal stops the update and leaves the launcher in
      // recovery status.
      LauncherDiagnostics.Record("recovery", ex.ToString(), null);
      RecoveryStatus();
      return;
    }
    // A full install runs only with no pending journal, and its failure ends the update.
    if (pending == null && NeedsFullInstall(root) && !FullInstall(root)) return;
    phase = "check"; mood = "";
    Status("checking", "");
    gameVersion = LocalVersion(root) ?? "";
    Safe(delegate { form.Invalidate(); });
    try { ServicePointManager.DefaultConnectionLimit = 4;
    ServicePointManager.Expect100Continue = false; } catch { }
    variant = LocalVariant(root);
    List<Pack> packs;
    try { packs = ReadIndex(variant); }
    catch (PatchDeferredException)
    {
      PauseUpdate();
      return;
    }
    catch
    {
      // Прерванная установка остаётся в recovery-режиме.
      if (LauncherInstall.IsPending(root)) { RecoveryStatus(); return; }
      // нет ни индекса, ни канала: старая сборка остаётся, Play доступен
      Status("noupd", "");
      mood = "warn"; phase = "ready";
      canPlay = true;
      Safe(delegate { form.Invalidate(); });
      return;
    }
    Pack baseP = null;
    var patches = new List<Pack>();
    foreach (Pack k in packs)
    {
      // The newest base wins; patches are sorted ascending by VerCmp so they apply in order.
      if (k.kind == "base") { if (baseP == null || VerCmp(k.ver, baseP.ver) > 0) baseP = k; }
      else if (k.kind == "patch") patches.Add(k);
    }
    patches.Sort((a, b) => VerCmp(a.ver, b.ver));
    // A resumed install continues from the version recorded in the journal rather than
    // nxversion.txt.
    string cur = pending == null ? LocalVersion(root) : pending.Version;
    var plan = new List<Pack>();
    // With no local version, for example base 1.2.0 and patches 1.1.0, 1.2.1 and 1.3.0, the plan
    // is 1.2.0, 1.2.1, 1.3.0; with no base, every patch is planned.
    if (cur == null && baseP != null) { plan.Add(baseP); cur = baseP.ver; }
    foreach (Pack k in patches)
      if (cur == null || VerCmp(k.ver, cur) > 0) plan.Add(k);
    if (pending != null)
    {
      // The journal's version and hash must appear in the index, or the install cannot be resumed
      // safely; the matching pack then replaces any same-version entry at the front.
      Pack expected = null;
      foreach (Pack k in packs)
        if (k.ver == pending.Version && k.sha == pending.Hash) { expected = k; break; }
      if (expected == null) { RecoveryStatus(); return; }
      plan.RemoveAll(candidate => candidate.ver == pending.Version);
      plan.Insert(0, expected);
    }
    if (plan.Count == 0)
    {
      Status("ready", ""); phase = "ready"; canPlay = true;
      Safe(delegate { form.Invalidate(); });
      return;
    }
    // downloadBaseBytes gathers the sizes of finished packs, so each DownloadParts restarts
    // doneBytes from that total and progress never goes backward.
    totalBytes = 0;
    foreach (Pack k in plan) totalBytes += k.size;
    doneBytes = 0;
    downloadBaseBytes = 0;
    spBytes = 0; spTime = DateTime.UtcNow; speed = 0;
    bool blocked = false;
    string work = LauncherPaths.Inside(root, "nxupdate");
    try
    {
    for (int pi = 0; pi < plan.Count; pi++)
    {
      Pack k = plan[pi];
      phase = "download";
      Status("downloading", " " + k.ver);
      Safe(delegate { form.Invalidate(); });
      string dir = LauncherPaths.Checked(root, Path.Combine(work, k.ver));
      LauncherFiles.MakeDirectory(root, dir);
      string zip = LauncherPaths.Checked(root, Path.Combine(dir, "pack.zip"));
      bool got = TryPack(k, dir, zip);
      // Mirrors whose prefix matches the current URL are marked tried, so NextMirrorFor does not
      // retry the one that just failed.
      var tried = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      foreach (string m in Mirrors)
        if (k.url.StartsWith(m + "/nx/", StringComparison.OrdinalIgnoreCase))
          tried.Add(m);
      while (!got && NextMirrorFor(k, variant, tried)) got = TryPack(k, dir, zip);
      // As a last try the directory is wiped and the pack fetched once more from its current URL;
      // failure throws "download", shown as dlfail.
      if (!got)
      {
        try { LauncherFiles.DeleteTree(installRoot, dir); }
        catch { }
        LauncherFiles.MakeDirectory(root, dir);
        if (!DownloadParts(k, dir)) throw new Exception("download");
        netNote = "packcheck";
        bool assembled;
        try { assembled = Assemble(k, dir, zip); }
        finally { netNote = null; }
        if (!assembled)
          throw new Exception("download");
      }
      // If extraction, deletes or commit throw, blocked stays true and Play remains disabled.
      blocked = true; // с распаковки старую сборку менять нельзя
      phase = "update";
      Status("unpacking", " " + k.ver);
      totalFiles = 0; doneFiles = 0;
      Safe(delegate { form.Invalidate(); });
      ZipArchive za = ZipFile.OpenRead(zip);
      try
      {
        // The first pass counts files and resolves every destination before BeginPack writes the
        // journal, so a bad entry path fails before any file is replaced.
        foreach (ZipArchiveEntry e in za.Entries)
          if (!e.FullName.EndsWith("/"))
          {
            string destination = LauncherInstall.PayloadPath(root, e.FullName);
            LauncherPaths.CheckAbsolute(destination + ".nxnew");
            totalFiles++;
          }
        LauncherInstall.BeginPack(root, k.ver, k.sha, zip);
        foreach (ZipArchiveEntry e in za.Entries)
          if (!e.FullName.EndsWith("/"))
          {
            string dest = LauncherInstall.PayloadPath(root, e.FullName);
            string dd = Path.GetDirectoryName(dest);
            if (!string.IsNullOrEmpty(dd)) LauncherFiles.MakeDirectory(root, dd);
            // Each entry is extracted to a temporary file and swapped into place by Replace;
            // entries ending in "/" are directories and are skipped.
            string tmp = LauncherInstall.Extract(root, e, dest);
            Replace(tmp, dest);
            LauncherFiles.DeleteFile(root, tmp);
            doneFiles++; updatedFiles++;
            // The form is repainted every 25 files to limit UI work.
            if (doneFiles % 25 == 0)
              Safe(delegate { form.Invalidate(); });
          }
      }
      finally { if (za != null) za.Dispose(); }
      ApplyDeletes(root);
      LauncherInstall.CommitVersion(root, k.ver);
      // The pack is committed only if RecoverIfComplete confirms the install; otherwise the thrown
      // error leaves the journal for recovery.
      if (!LauncherInstall.RecoverIfComplete(root))
        throw new IOException("Installed package verification failed; recovery is required.");
      downloadBaseBytes += k.size;
      blocked = false;
      gameVersion = k.ver;
      try { LauncherFiles.DeleteTree(installRoot, dir); }
      catch { }
    }
    try { LauncherFiles.DeleteTree(root, work); }
    catch { }
    totalFiles = 0;
    Status("ready", "");
    }
    catch (Exception e)
    {
      LauncherDiagnostics.Record("update", e.ToString(), null);
      totalFiles = 0;
      mood = "err";
      // A deferral returns without the final block, with Play enabled by PauseUpdate; an error
      // whose message is "download" means the pack could not be fetched.
      if (e is PatchDeferredException)
      {
        // Канал обновлений сознательно тормозит пользователя. Это замедление, а не
        // ошибка доступа: Play открывается, текущая установка не затрагивается.
        PauseUpdate();
        return;
      }
      else if (e.Message == "download") Status("dlfail", "");
      else StatusRaw(t("errors") + ": " + e.Message + "  " + t("av"));
    }
    phase = "ready";
    canPlay = !blocked;
    Safe(delegate { form.Invalidate(); });
  }

  // nxdelete.txt удаляет локальные файлы, которых больше нет в новой сборке.
  // Формат: "#" — комментарий, иначе путь к файлу.
  static void ApplyDeletes(string root)
  {
    // Entries marked protected are skipped; the list file is deleted afterwards so a later pack
    // does not apply it again.
    string list = LauncherPaths.Inside(root, "nxdelete.txt");
    if (!File.Exists(list)) return;
    foreach (string ln in File.ReadAllLines(list, Encoding.UTF8))
    {
      string l = ln.Trim();
      if (l.Length == 0 || l.StartsWith("#")) continue;
      if (LauncherInstall.ProtectedDelete(l)) continue;
      LauncherFiles.DeleteFile(root, LauncherPaths.Inside(root, l));
    }
    LauncherFiles.DeleteFile(root, list);
  }

  /// <summary>
  /// Only the last part can be short: with PartSize 100 and size 250, part 2 is 250-200 = 50
  /// bytes. ParseIndex guarantees that i is below parts, so the length stays positive.
  /// </summary>
  static long PartLen(Pack k, int i) { return Math.Min(PartSize, k.size - (long)i * PartSize); }

  static bool DownloadParts(Pack k, string dir)
  {
    // next starts at -1, so the first Interlocked.Increment hands out part 0 and each part goes to
    // exactly one worker.
    int next = -1, failed = 0;
    Exception error = null;
    object errorLock = new object();
    Interlocked.Exchange(ref doneBytes, downloadBaseBytes);
    RestartSpeed(downloadBaseBytes);
    var threads = new List<Thread>();
    // Fast hosts use ranged requests split into chunks. With PartSize 100 and chunk 30, perPart is
    // (100+29)/30 = 4; with CloudThreads 16 that gives 16/4+1 = 5 threads. The thread count never
    // exceeds the number of parts.
    bool fast = FastHost(k.url);
    PatchNetwork net = fast ? cloudNetwork : patchNetwork;
    long chunk = fast ? CloudChunk(k.size) : 0;
    int perPart = fast ? (int)((PartSize + chunk - 1) / chunk) : 1;
    int threadCount = fast ? Math.Max(2, CloudThreads / perPart + 1) : DlThreads;
    for (int c = 0; c < Math.Min(threadCount, k.parts); c++)
    {
      var t = new Thread(delegate ()
      {
        while (Interlocked.CompareExchange(ref failed, 0, 0) == 0)
        {
          int i = Interlocked.Increment(ref next);
          if (i >= k.parts) return;
          string dest = null, attempt = null;
          long len = PartLen(k, i);
          try
          {
          dest = LauncherPaths.Checked(installRoot, Path.Combine(dir, i.ToString("000")));
          LauncherPaths.CheckAbsolute(dest + ".tmp");
          attempt = LauncherFiles.Unique(dest, ".tmp");
          // A part already on disk with its exact expected length is counted and skipped, which
          // lets an interrupted download resume.
          if (File.Exists(dest) && new FileInfo(dest).Length == len)
            { Interlocked.Add(ref doneBytes, len); continue; }
          // With more than one mirror each part gets one try, leaving fallback to the next mirror;
          // a single mirror gets three.
          bool ok = fast
            ? net.DownloadRanged(k.url + i.ToString("000"), attempt, len,
                delta => Interlocked.Add(ref doneBytes, delta), Mirrors.Count > 1 ? 1 : 3, dest,
                chunk, perPart)
            : net.Download(k.url + i.ToString("000"), attempt, len,
                delta => Interlocked.Add(ref doneBytes, delta), Mirrors.Count > 1 ? 1 : 3, dest);
          // A plain failure stops every worker before its next part; the call then returns false.
          if (!ok) { Interlocked.Exchange(ref failed, 1); break; }
          try
          {
            if (!File.Exists(dest)) File.Move(attempt, dest);
            else LauncherFiles.Replace(installRoot, attempt, dest, Path.Combine(dir, "backups"));
          }
          catch { Interlocked.Add(ref doneBytes, -len); throw; }
          }
          catch (Exception ex)
          {
            // Only the first exception is kept and rethrown after all workers have joined.
            lock (errorLock) { if (error == null) error = ex; }
            Interlocked.Exchange(ref failed, 1);
            break;
          }
        }
      }) { IsBackground = true };
      threads.Add(t);
      t.Start();
    }
    foreach (Thread t in threads) t.Join();
    if (error != null) throw error;
    return failed == 0;
  }

  static bool Assemble(Pack k, string dir, string zip)
  {
    LauncherPaths.Checked(installRoot, dir);
    LauncherPaths.Checked(installRoot, zip);
    // The parts are joined in order into a new unique file while SHA-1 is computed in the same
    // pass, using 1 MiB buffers.
    string assembling = LauncherFiles.Unique(zip, ".assembling");
    try
    {
      string sha;
      using (SHA1 sa = SHA1.Create())
      {
        using (FileStream os = new FileStream(LauncherPaths.CheckAbsolute(assembling),
          FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20))
        {
          var buf = new byte[1 << 20];
          for (int i = 0; i < k.parts; i++)
          {
            using (FileStream fs = File.OpenRead(LauncherPaths.Checked(
              installRoot, Path.Combine(dir, i.ToString("000")))))
            {
              int r;
              while ((r = fs.Read(buf, 0, buf.Length)) > 0)
              { os.Write(buf, 0, r); sa.TransformBlock(buf, 0, r, null, 0); }
            }
          }
          sa.TransformFinalBlock(new byte[0], 0, 0);
          // Flush(true) forces the data to disk before the file is moved onto the zip name.
          os.Flush(true);
          sha = BitConverter.ToString(sa.Hash).Replace("-", "");
        }
      }
      // On a mismatch the parts are kept and the temporary file is removed by the finally; TryPack
      // then clears the directory.
      if (sha != k.sha) return false;
      if (!File.Exists(zip)) File.Move(assembling, zip);
      else LauncherFiles.Replace(installRoot, assembling, zip, Path.Combine(dir, "backups"));
      // Parts are deleted only after the verified zip is in place.
      for (int i = 0; i < k.parts; i++) LauncherFiles.DeleteFile(installRoot, Path.Combine(dir, i.ToString("000")));
      return true;
    }
    finally { if (File.Exists(assembling)) LauncherFiles.DeleteFile(installRoot, assembling); }
  }

  static void PauseUpdate()
  {
    // The message follows lang, with English for any language other than "ru" or "es"; Play stays
    // enabled.
    StatusRaw(lang == "ru" ? "Сервер обновлений попросил паузу. Повторите позже."
                           : lang == "es" ? "El servidor de actualizaciones pidió una pausa. Inténtalo más tarde."
                           : "The update server requested a pause. Try again later.");
    mood = "warn"; phase = "ready"; canPlay = true;
    Safe(delegate { form.Invalidate(); });
  }
  static void VerifyFiles(string root)
  {
    // Any failure, deferral or error, leaves Play enabled; errors are also logged and shown.
    try { VerifyFilesCore(root); }
    catch (PatchDeferredException) { PauseUpdate(); }
    catch (Exception ex) { LauncherDiagnostics.Record("verify", ex.ToString(), null); mood="err"; StatusRaw(t("errors")+": "+ex.Message);
      phase="ready"; canPlay=true; Safe(delegate{form.Invalidate();}); }
  }
}
