/*
 * Starts a borderless launcher window and allows only one instance per install folder. There are
 * also separate entry paths for applying a launcher update, for a windowless crash and diagnostics
 * check, and for a full-only run. Main sets DPI awareness and TLS 1.2, then takes a session mutex
 * named from a SHA-256 of the upper-cased install root. It handles a launcher self-upgrade, then
 * loads fonts, settings, network config and language before it builds the form. Every frame is
 * drawn in a fixed 1100×680 logical layout scaled by Scale, and PaintAll refills the hit map that
 * HitAt, DragWindow, MouseMoveAll and ClickAll read to route mouse input. Timers drive the
 * animation and refresh status and news each minute on background threads, and the Shown event
 * starts the status, news, update and crash-check work.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

partial class ATLauncherNX
{
    const string DefaultGameHost = "game.gameserver.example";
    const string MirrorsCache = "nxmirrors.txt";
    const int PartSize = 8 * 1024 * 1024;
    const int DlThreads = 4, CloudThreads = 4;
    /// <summary>
    /// Logical layout size, multiplied by Scale for the client area; at 144 DPI (Scale 1.5) the
    /// window is 1650×1020 pixels.
    /// </summary>
    const int W0 = 1100, H0 = 680;
    const string LauncherVersion = "v22";
    const string CrashToken = "aonx-crash-1027";
    const string CrashState = "nxcrash.txt";
    const long CrashMaxRaw = 32L * 1024 * 1024;
    const long CrashMaxBody = 8L * 1024 * 1024;
    const string DiagState = "nxdiag.txt";
    const int DiagMaxTail = 512 * 1024;
    const string FullState = "nxfull.state";
    const string FullDone = "nxfull.done";
    const string FullWork = "nxfull";
    const int FullThreads = 4;
    const int FullPackMax = 64 * 1024 * 1024;
    const int FullPackThreads = 24;
    const string LauncherDownload = "https://gameserver.example/download/";
    const int LauncherMaxBytes = 8 * 1024 * 1024;

    static Mutex launcherMutex;
    static Form form;
    [DllImport("user32.dll")] static extern bool SetProcessDPIAware();
    [DllImport("user32.dll")] static extern bool SetProcessDpiAwarenessContext(IntPtr v);
    [DllImport("shcore.dll")] static extern int SetProcessDpiAwareness(int v);
    [DllImport("user32.dll")] static extern int GetDpiForWindow(IntPtr h);
    [DllImport("user32.dll")] static extern bool ReleaseCapture();
    [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h, int msg, int wp, int lp);

    static Font fLogo, fH1, fH2, fH2s, fHero, fNum, fBody, fBodyB, fSmall, fLabel, fLabelB, fBtn, fBtnS;
    static int fetchingNews, fetchingStatus; // защита от наложения запросов
    static long downloadBaseBytes;
    static volatile string netNote;
    static string gameIp;
    static int resolveStarted;
    static Thread crashThread;

    static long CloudChunk(long total) // >= 1 МиБ, <= 4 МиБ, по куску на поток
    {
        // Ceiling division across the threads, then clamped: 10 MiB gives 2.5 MiB per piece, 2 MiB
        // gives 512 KiB raised to 1 MiB, and 100 MiB gives 25 MiB cut to 4 MiB.
        long want = (total + CloudThreads - 1) / CloudThreads;
        return Math.Max(1048576L, Math.Min(4194304L, want));
    }
    static void SampleSpeed(long db) // EMA, не чаще раза в 0.5 c
    {
        double dt = (DateTime.UtcNow - spTime).TotalSeconds;
        if (dt < 0.5) return;
        // A byte count below the last sample gives a negative delta, which is clamped to 0 instead
        // of lowering the speed.
        double inst = Math.Max(0, (db - spBytes) / dt);
        // The first positive sample seeds the average, and later ones blend 70/30; for example, a
        // speed of 100 with an instant rate of 200 becomes 130.
        speed = speed <= 0 ? inst : speed * 0.7 + inst * 0.3;
        // The baseline never moves backwards, so a lower count is measured against the previous
        // high mark until RestartSpeed resets it.
        spBytes = Math.Max(spBytes, db);
        spTime = DateTime.UtcNow;
    }
    /// <summary>
    /// Moves only the baseline so the next sample measures from db; the smoothed speed itself is
    /// kept.
    /// </summary>
    static void RestartSpeed(long db) { spBytes = db; spTime = DateTime.UtcNow; }
    static bool playRequested;
    static bool canPlay
    {
        // The stored flag is only a request: setting it true does not enable Play while a launcher
        // install or a full update is still pending for installRoot.
        get { return playRequested && !LauncherInstall.IsPending(installRoot) && !FullPending(installRoot); }
        set { playRequested = value; }
    }

    static void RecoveryStatus()
    {
        // Clears the play request while leaving the phase at "ready", so the verify button stays
        // usable for recovery and Play stays off.
        canPlay = false;
        phase = "ready";
        mood = "warn";
        StatusRaw(lang == "ru"
            ? "Обновление прервано. Завершите восстановление файлов."
            : lang == "es"
                ? "La actualización se interrumpió. Completa la recuperación de archivos."
                : "The update was interrupted. Complete file recovery before playing.");
        Safe(() => form.Invalidate());
    }

    static string t(string key)
    {
        // Translation columns are ru=0, en=1, es=2; a row shorter than the index falls back to
        // column 1, and an unknown key is returned as its own text.
        int i = lang == "ru" ? 0 : lang == "es" ? 2 : 1;
        string[] row;
        return Translations.TryGetValue(key, out row) ? row[i < row.Length ? i : 1] : key;
    }
    /// <summary>
    /// Keeps the key and suffix so a language switch in ClickAll can rebuild the text; StatusRaw
    /// clears the key so raw text is left as is on a switch.
    /// </summary>
    static void Status(string key, string extra = "") { statusKey = key; statusText = t(key) + extra; statusExtra = extra; }
    static void StatusRaw(string s) { statusKey = ""; statusText = s; }

    // ---------------- UI state ----------------
    static Image bgArt;
    // Фон рендерится один раз в битмап размера окна; на экран каждый кадр уходит один DrawImage.
    static Bitmap bgCache;
    static Size bgCacheSize;

    // ---------------- main ----------------
    [STAThread]
    static void Main(string[] args)
    {
        // The update-apply mode returns before the DPI setup and the mutex, so it can run while
        // another launcher process is still shutting down.
        if (args.Length > 0 && args[0] == "--apply-launcher-update")
        {
            ApplyLauncherUpdate(args);
            return;
        }
        // DPI-осознанность до создания окна.
        bool dpiOk = false;
        try { dpiOk = SetProcessDpiAwarenessContext(new IntPtr(-4)); } catch { } // per-monitor v2
        // Each weaker DPI API is tried only if the stronger one failed; the try blocks absorb
        // missing entry points on older Windows.
        if (!dpiOk) try { dpiOk = SetProcessDpiAwareness(2) == 0; } catch { } // per-monitor v1 (8.1+)
        if (!dpiOk) try { SetProcessDPIAware(); } catch { } // системный DPI (7/Vista/XP)
        // ORs TLS 1.2 into the protocols already enabled instead of replacing them.
        try { System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12; } catch { }
        // The variable's value is used as the base directory for the windowless crash and
        // diagnostics run.
        string crashBase = Environment.GetEnvironmentVariable("AO_CRASH_ONLY");
        if (!String.IsNullOrEmpty(crashBase))
        {
            // Прогон без окна: только проверка отчётов о сбоях и диагностики.
            try { LoadNet(crashBase); } catch { }
            try { CrashCheck(crashBase); } catch { }
            try { DiagCheck(crashBase); } catch { }
            return;
        }
        if (Environment.GetEnvironmentVariable("AO_FULL_ONLY") == "1") { FullOnly(); return; }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // Один экземпляр лаунчера на папку установки.
        string root = LauncherPaths.Root(AppDomain.CurrentDomain.BaseDirectory);
        string instance;
        using (var hasher = System.Security.Cryptography.SHA256.Create())
            instance = BitConverter.ToString(hasher.ComputeHash(Encoding.UTF8.GetBytes(root.ToUpperInvariant()))).Replace("-", "");
        launcherMutex = new Mutex(true, @"Local\AtlanticaNX_" + instance, out bool first);
        if (!first)
        {
            // A mutex that was not acquired is only disposed, never released; the message uses the
            // OS UI culture because the settings are not loaded yet.
            launcherMutex.Dispose();
            string loc = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            MessageBox.Show(loc == "ru"
                ? "Лаунчер для этой папки уже открыт."
                : loc == "es" ? "El launcher de esta carpeta ya está abierto." : "The launcher for this folder is already open.");
            return;
        }
        string copied = null;
        // A non-null result is a launcher copy to start instead of this process; on an exception
        // the mutex is given up before returning.
        try { copied = InstallLauncherFromPatch(root); }
        catch (Exception ex) { LauncherDiagnostics.Record("launcher-upgrade", ex.Message); launcherMutex.ReleaseMutex(); launcherMutex.Dispose(); MessageBox.Show(ex.Message); return; }
        if (copied != null)
        {
            // The mutex is released before the copy starts so that the new process can acquire it.
            launcherMutex.ReleaseMutex(); launcherMutex.Dispose();
            Process.Start(new ProcessStartInfo(copied) { WorkingDirectory = root, UseShellExecute = false });
            return;
        }
        // A fresh update is tried only when FinishLauncherUpdate returns false; if one starts,
        // this process exits without showing a window.
        if (!FinishLauncherUpdate(args, root) && TryStartLauncherUpdate(root)) { launcherMutex.ReleaseMutex(); launcherMutex.Dispose(); return; }
        BuildFonts();
        LoadSettings();
        // Fonts, settings and network config are all loaded before BuildForm, because painting and
        // the Shown threads use them.
        LoadNet(AppDomain.CurrentDomain.BaseDirectory);
        lang = LangOf(CurrentGameLang());

        BuildForm();
        // The finally releases the mutex even if the message loop throws.
        try { Application.Run(form); }
        finally { launcherMutex.ReleaseMutex(); launcherMutex.Dispose(); }
    }

    /// <summary>
    /// Copies a font resource into unmanaged memory and registers it; the pointer is kept in
    /// fontMem because AddMemoryFont needs that memory to stay valid while the collection is in
    /// use.
    /// </summary>
    static FontFamily LoadFamily(PrivateFontCollection pfc, string res, string family)
    {
        try
        {
            using (var st = Res(res))
            {
                if (st == null) return null;
                byte[] buf = new byte[st.Length]; st.Read(buf, 0, buf.Length);
                IntPtr mem = Marshal.AllocCoTaskMem(buf.Length);
                Marshal.Copy(buf, 0, mem, buf.Length);
                fontMem.Add(mem);
                pfc.AddMemoryFont(mem, buf.Length);
            }
            // Returns null when no family has the expected name, after logging the count and the
            // first name found, so MakeFont falls back to the system font.
            foreach (var fam in pfc.Families) if (fam.Name == family) return fam;
            FontLog(res + ": families=" + pfc.Families.Length + (pfc.Families.Length > 0 ? " '" + pfc.Families[0].Name + "'" : ""));
        }
        catch (Exception ex) { FontLog(res + ": " + ex.Message); }
        return null;
    }
    static void FontLog(string m)
    {
        // Writes only when AO_FONTLOG is "1"; any write failure is swallowed.
        try { if (Environment.GetEnvironmentVariable("AO_FONTLOG") == "1") File.AppendAllText(Path.Combine(Path.GetTempPath(), "nx_fonts.log"), m + Environment.NewLine); } catch { }
    }
    static Font MakeFont(FontFamily fam, string fallback, float px, FontStyle st)
    {
        // Sizes are in pixels, so they do not depend on DPI; scaling comes only from the Graphics
        // transform in PaintAll.
        try { if (fam != null) return new Font(fam, px, st, GraphicsUnit.Pixel); }
        catch (Exception ex) { FontLog(fam.Name + " " + st + ": " + ex.Message); }
        if (fam == null) FontLog("fallback " + px);
        // Reached when the family is null or its constructor throws, for example for a style the
        // family lacks.
        return new Font(fallback, px, st, GraphicsUnit.Pixel);
    }

    static void BuildFonts()
    {
        PrivateFontCollection sansFonts = new PrivateFontCollection(), serifFonts = new PrivateFontCollection();
        pfcs.Add(sansFonts); pfcs.Add(serifFonts);
        var serif = LoadFamily(serifFonts, "nx_ptserif700.ttf", "PT Serif");
        // The regular face goes into the same collection so the "PT Sans" family returned next can
        // supply both regular and bold styles.
        LoadFamily(sansFonts, "nx_ptsans400.ttf", "PT Sans");
        var body = LoadFamily(sansFonts, "nx_ptsans700.ttf", "PT Sans");
        string fallback = "Segoe UI";
        fLogo = MakeFont(serif, fallback, 23, FontStyle.Bold);
        fH1 = MakeFont(serif, fallback, 25, FontStyle.Bold); fHero = MakeFont(serif, fallback, 50, FontStyle.Bold); fNum = MakeFont(serif, fallback, 44, FontStyle.Bold);
        fH2s = MakeFont(serif, fallback, 22, FontStyle.Bold);
        fH2 = MakeFont(body, fallback, 16.5f, FontStyle.Bold);
        fBody = MakeFont(body, fallback, 14.5f, FontStyle.Regular); fBodyB = MakeFont(body, fallback, 16, FontStyle.Bold); fSmall = MakeFont(body, fallback, 13, FontStyle.Regular);
        fLabel = MakeFont(body, fallback, 11, FontStyle.Bold); fLabelB = MakeFont(body, fallback, 12.5f, FontStyle.Bold);
        fBtn = MakeFont(body, fallback, 22, FontStyle.Bold); fBtnS = MakeFont(body, fallback, 14, FontStyle.Bold);
    }

    static void BuildForm()
    {
        form = new NxForm();
        form.Text = "Atlantica NX";
        // First estimate from the screen DPI, never below 1, so the layout is never shrunk under
        // its 96-DPI size.
        using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) Scale = Math.Max(1f, g.DpiX / 96f);
        form.ClientSize = new Size((int)(W0 * Scale), (int)(H0 * Scale));
        form.HandleCreated += delegate
        {
            try
            {
                int dpi = GetDpiForWindow(form.Handle);
                // Масштаб по фактическому DPI окна.
                if (dpi > 0 && Math.Abs(dpi / 96f - Scale) > 0.01f) { Scale = Math.Max(1f, dpi / 96f); form.ClientSize = new Size((int)(W0 * Scale), (int)(H0 * Scale)); }
            }
            catch { }
        };
        try { form.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        form.StartPosition = FormStartPosition.CenterScreen;
        form.FormBorderStyle = FormBorderStyle.None;
        form.BackColor = Bg0;
        form.Paint += PaintAll;
        form.MouseDown += DragWindow;
        form.MouseMove += MouseMoveAll;
        form.MouseLeave += delegate { hover = null; form.Invalidate(); };
        form.MouseClick += ClickAll;

        var timer = new System.Windows.Forms.Timer();
        timer.Interval = 33;
        // Redraws on every tick only while busy or before the server check finishes; at other
        // times repaints come from explicit Invalidate calls.
        timer.Tick += delegate { tick += 0.033f; if (tick > 6283) tick = 0; if (Busy() || !serverChecked) form.Invalidate(); };
        timer.Start();
        var refresh = new System.Windows.Forms.Timer();
        refresh.Interval = 60000;
        // Starts new fetch threads each minute; the fetching flags keep runs from overlapping.
        refresh.Tick += delegate { new Thread(FetchStatus) { IsBackground = true }.Start(); new Thread(FetchNews) { IsBackground = true }.Start(); };
        refresh.Start();
        form.Shown += delegate
        {
            new Thread(FetchStatus) { IsBackground = true }.Start();
            new Thread(FetchNews) { IsBackground = true }.Start();
            new Thread(() => Update(AppDomain.CurrentDomain.BaseDirectory)) { IsBackground = true }.Start();
            StartCrashCheck();
        };
    }

    /// <summary>
    /// "idle" counts as busy, so the animation timer keeps repainting in that phase.
    /// </summary>
    static bool Busy() { return phase == "check" || phase == "download" || phase == "update" || phase == "idle"; }
    /// <summary>
    /// Maps device pixels back to layout units; at Scale 1.5 a click at (300, 90) becomes (200,
    /// 60), which is inside the 64-unit header.
    /// </summary>
    static Point LayoutPoint(MouseEventArgs e) { return new Point((int)(e.X / Scale), (int)(e.Y / Scale)); }

    // Новый DPI: пересчитать масштаб и размер окна, перерисовать кадр.
    internal static void OnDpiChanged(int dpi, Rectangle suggested)
    {
        Scale = Math.Max(1f, dpi / 96f);
        form.Bounds = suggested;
        form.ClientSize = new Size((int)(W0 * Scale), (int)(H0 * Scale));
        form.Invalidate();
    }

    static string HitAt(Point p)
    {
        string best = null;
        foreach (var kv in hits)
            if (kv.Value.Contains(p))
                if (!showSettings || kv.Key.StartsWith("set_") || kv.Key == "min" || kv.Key == "close" || kv.Key == "settings") best = kv.Key;
        return best;
    }
    static void DragWindow(object sender, MouseEventArgs e)
    {
        // Clicks on a hit area are left to ClickAll and never start a drag.
        if (HitAt(LayoutPoint(e)) != null) return;
        // Окно перетаскивается за шапку высотой 64 px.
        if (e.Button == MouseButtons.Left && LayoutPoint(e).Y < 64) { ReleaseCapture(); SendMessage(form.Handle, 0xA1, 2, 0); }
    }

    static void MouseMoveAll(object sender, MouseEventArgs e)
    {
        string h = HitAt(LayoutPoint(e));
        // Skips the repaint while the hovered area is unchanged.
        if (h == hover) return;
        hover = h;
        form.Cursor = h != null ? Cursors.Hand : Cursors.Default;
        form.Invalidate();
    }
    static void ClickAll(object sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left) return;
        string h = HitAt(LayoutPoint(e));
        if (h == null) return;
        if (h == "close") { form.Close(); return; }
        if (h == "min") form.WindowState = FormWindowState.Minimized;
        else if (h == "settings" || h == "set_done") { showSettings = h == "settings" && !showSettings; settingsError = false; }
        else if (h.StartsWith("set_"))
        {
            if (h == "set_full" || h == "set_window") fullScreen = h == "set_full";
            else resIdx = int.Parse(h.Substring("set_res_".Length));
            try
            {
                // Writes both resolution and mode on every settings click, so a failure in either
                // marks the whole change as an error.
                CfgSet("Resolution", ResList[resIdx][0] + "x" + ResList[resIdx][1]);
                CfgSet("FullScreenMode", fullScreen ? "1" : "0");
                settingsError = false;
            }
            catch (Exception ex) { settingsError = true; LauncherDiagnostics.Record("settings", ex.Message); }
        }
        else if (h.StartsWith("lang_"))
        {
            // The key suffix indexes GameLangs; for example, "lang_2" applies the third game
            // language.
            lang = LangOf(GameLangs[int.Parse(h.Substring(5))].Value);
            ApplyGameLang();
            if (statusKey != "") statusText = t(statusKey) + statusExtra;
        }
        else if (h == "play") { if (canPlay) RunGame(); }
        else if (h == "verify")
        {
            // Verification starts only from "ready", which prevents a second run during a check or
            // download.
            if (phase != "ready") return;
            // VerifyFilesCore counts on from these.
            totalFiles = 0; doneFiles = 0; updatedFiles = 0; failedFiles = 0;
            phase = "check";
            new Thread(() => VerifyFiles(installRoot)) { IsBackground = true }.Start();
        }
        else if (h == "site") OpenShell(SiteUrl);
        else if (h == "report") { string log = LauncherDiagnostics.Record("report", "log folder opened"); if (log != null) OpenShell(Path.GetDirectoryName(log)); }
        else if (h.StartsWith("news"))
        {
            // Reads the feed reference once, so a background refresh that replaces the list cannot
            // change it between the bounds check and the use.
            List<string[]> feed = news;
            int i = int.Parse(h.Substring(4));
            // Only http or https links are passed to the shell.
            if (i < feed.Count && Regex.IsMatch(feed[i][0], "^https?://", RegexOptions.IgnoreCase)) OpenShell(feed[i][0]);
        }
        if (!form.IsDisposed) form.Invalidate();
    }
    static void OpenShell(string target)
    {
        // Shell failures are logged and not thrown, so a bad link or folder does not break the
        // click handler.
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
        catch (Exception ex) { LauncherDiagnostics.Record("open", target + ": " + ex.Message); }
    }

    static Stream Res(string name) { return Assembly.GetExecutingAssembly().GetManifestResourceStream(name); }

    static void EnsureBg(Size px)
    {
        if (bgCache != null && bgCacheSize == px) return; // размер тот же и фон валиден
        if (bgCache != null) bgCache.Dispose();
        // Device-pixel bitmap, at least 1×1; the drawing inside uses layout units through
        // ScaleTransform.
        bgCache = new Bitmap(Math.Max(1, px.Width), Math.Max(1, px.Height));
        bgCacheSize = px;
        using (Graphics g = Graphics.FromImage(bgCache))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            g.ScaleTransform(Scale, Scale);
            var rc = new Rectangle(0, 0, W0, H0);
            using (var fill = new SolidBrush(Bg0)) g.FillRectangle(fill, rc);
            try
            {
                if (bgArt == null) { var s = Res("nx_bg.jpg"); if (s != null) bgArt = Image.FromStream(s); }
                if (bgArt != null)
                {
                    // Cover scaling: the larger ratio fills both dimensions. For 1920×1080 art the
                    // ratios are 0.573 and 0.630, so the image is drawn at 1209×680 and shifted
                    // left by about 82 units.
                    float scale = Math.Max(W0 / (float)bgArt.Width, H0 / (float)bgArt.Height);
                    float dw = bgArt.Width * scale, dh = bgArt.Height * scale;
                    g.DrawImage(bgArt, (W0 - dw) * 0.75f, (H0 - dh) * 0.4f, dw, dh);
                }
            }
            catch { }
            // Horizontal fade from a nearly opaque left side to a mostly clear right side, which
            // darkens the area behind the left-hand panels.
            using (var lg = new LinearGradientBrush(new Rectangle(0, 0, W0, H0),
                Color.FromArgb(235, Bg0), Color.FromArgb(0, Bg0), 0f))
            {
                var blend = new ColorBlend(4);
                blend.Colors = new[] { Color.FromArgb(235, Bg0), Color.FromArgb(170, Bg0), Color.FromArgb(40, Bg0), Color.FromArgb(70, Bg0) };
                blend.Positions = new[] { 0f, 0.42f, 0.72f, 1f };
                lg.InterpolationColors = blend;
                g.FillRectangle(lg, rc);
            }
            // Вертикальная виньетка: затемнение сверху и снизу, середина почти прозрачна.
            using (var gv = new LinearGradientBrush(new Rectangle(0, 0, W0, H0), Color.Black, Color.Black, 90f))
            {
                var bv = new ColorBlend(5);
                bv.Colors = new[] {
                    Color.FromArgb(200, Bg0),
                    Color.FromArgb(40, Bg0), Color.FromArgb(30, Bg0),
                    Color.FromArgb(215, Bg0), Color.FromArgb(250, Bg0)
                };
                bv.Positions = new[] { 0f, 0.16f, 0.55f, 0.80f, 1f };
                gv.InterpolationColors = bv;
                g.FillRectangle(gv, rc);
            }
            Glow(g, Gold, 140, 170, 520, 26);
        }
    }

    // ---------------- paint ----------------
    static void PaintAll(object sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        EnsureBg(form.ClientSize); // кэш пересоздаётся только при смене размера окна
        g.DrawImageUnscaled(bgCache, 0, 0);

        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        g.ScaleTransform(Scale, Scale); // дальше — логическая система координат макета, 1100×680
        var rc = new Rectangle(0, 0, W0, H0);
        // The hit map is emptied and then refilled by the Draw calls below, so click areas always
        // match the last painted frame; settings is drawn last and its areas are added after the
        // rest.
        hits.Clear();
        DrawHeader(g, rc);
        DrawNews(g, rc);
        DrawSide(g, rc);
        DrawStatusPanel(g, rc);
        DrawFooter(g, rc);
        if (showSettings) DrawSettings(g, rc); // оверлей поверх
        using (var border = new Pen(Color.FromArgb(60, Gold))) g.DrawRectangle(border, 0, 0, rc.Width - 1, rc.Height - 1);
    }

    static void Glow(Graphics g, Color c, float cx, float cy, int size, int alpha)
    {
        using (var path = new GraphicsPath())
        {
            // A radial fade from the given alpha at the centre to fully transparent at the
            // circle's edge.
            path.AddEllipse(cx - size / 2f, cy - size / 2f, size, size);
            using (var pgb = new PathGradientBrush(path))
            {
                pgb.CenterColor = Color.FromArgb(alpha, c);
                pgb.SurroundColors = new[] { Color.FromArgb(0, c) };
                g.FillPath(pgb, path);
            }
        }
    }

    // Вертикальный золотой градиент; hl — подсвеченный вариант.
    static Brush GoldBrush(Rectangle rc, bool hl)
    {
        // The brush rectangle is 1 unit taller at top and bottom so the edge rows do not take the
        // wrapped colour of the tiled gradient; the caller owns the returned brush and must
        // dispose it.
        var lg = new LinearGradientBrush(new Rectangle(rc.X, rc.Y - 1, rc.Width, rc.Height + 2), Gold2, Gold3, 90f);
        var blend = new ColorBlend(3);
        blend.Colors = new[] { hl ? Lighter(Gold2, 0.20f) : Gold2, hl ? Lighter(Gold, 0.12f) : Gold, Gold3 };
        blend.Positions = new[] { 0f, 0.55f, 1f };
        lg.InterpolationColors = blend;
        return lg;
    }
}
