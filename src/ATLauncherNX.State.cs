using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Text;
using Microsoft.Win32.SafeHandles;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using WinForms = System.Windows.Forms.Application;
using System.Runtime.InteropServices;

class NxForm : Form {
    public NxForm() {
        // All painting goes through OnPaint with double buffering, which avoids flicker during the
        // animated redraws.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        DoubleBuffered = true;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT {
        public int L, T, R, B;
    }

    protected override void WndProc(ref Message m) {
        // WParam carries the new DPI in its low word, and LParam points to the suggested window
        // rectangle. The message is handled by the launcher and not passed on to the base
        // procedure.
        if (m.Msg == 0x2E0) { // WM_DPICHANGED
            RECT r = (RECT)Marshal.PtrToStructure(m.LParam, typeof(RECT));
            ATLauncherNX.OnDpiChanged((int)((long)m.WParam & 0xffff), Rectangle.FromLTRB(r.L, r.T, r.R, r.B));
            return;
        }
        base.WndProc(ref m);
    }
}

partial class ATLauncherNX {
// ---------- remote patch configuration ----------
static readonly string[] DefaultMirrors = { "https://update.gameportal.example", "http://update.gameportal.example:8080", "http://203.0.113.10:8080" };

static readonly string EnvPatchUrl = Environment.GetEnvironmentVariable("AO_PATCH_URL");
static readonly string EnvGameHost = Environment.GetEnvironmentVariable("AO_GAME_HOST");
static List<string> Mirrors=new List<string>();
/// <summary>
/// The environment variable, when set, replaces the first default mirror as the patch URL.
/// </summary>
static string PatchUrl=EnvPatchUrl??DefaultMirrors[0];
static string GameHost="game.gameportal.example";
static string ApiUrl=Environment.GetEnvironmentVariable("AO_API_URL")??"https://gameportal.example";
static string ExeName=Environment.GetEnvironmentVariable("AO_EXE")??"Atlantica.exe";
static string SiteUrl="https://gameportal.example";

// ---------- premium palette ----------
static readonly Color Bg0     = Color.FromArgb(10, 12, 17);
static readonly Color Bg1     = Color.FromArgb(15, 18, 26);
static readonly Color Surface = Color.FromArgb(20, 24, 35);
static readonly Color Surface2= Color.FromArgb(27, 32, 48);
static readonly Color Border  = Color.FromArgb(44, 50, 66);
static readonly Color Gold    = Color.FromArgb(227, 184, 102);
static readonly Color Gold2   = Color.FromArgb(243, 215, 150);
static readonly Color Gold3   = Color.FromArgb(185, 132, 47);
static readonly Color OnGold  = Color.FromArgb(26, 20, 8);
static readonly Color Teal    = Color.FromArgb(95, 208, 197);
static readonly Color Text    = Color.FromArgb(236, 232, 223);
static readonly Color Muted   = Color.FromArgb(164, 169, 182);
static readonly Color Faint   = Color.FromArgb(124, 130, 145);
static readonly Color Ok      = Color.FromArgb(87, 209, 138);
static readonly Color Warn    = Color.FromArgb(241, 180, 76);
static readonly Color Err     = Color.FromArgb(255, 122, 107);

static float tick = 0f;
static string lang = "en";
static bool serverUp = false;
static List<string[]> news = new List<string[]>();
static volatile bool serverChecked = false;
static int online = 0;
static string serverUpdated = "";
static int totalFiles=0, doneFiles=0, updatedFiles=0, failedFiles=0;
static long totalBytes=0, doneBytes=0, spBytes=0; static double speed=0;
static DateTime spTime=DateTime.UtcNow;
static string gameVersion="";
static string variant = "hd";
/// <summary>
/// Each network instance logs under its own category so mirror, cloud and full-install traffic can
/// be told apart. Where two extra arguments are given, they are a byte size and a count passed to
/// PatchNetwork.
/// </summary>
static readonly PatchNetwork patchNetwork=new PatchNetwork(m=>LauncherDiagnostics.Record("network",m));
static readonly PatchNetwork cloudNetwork=new PatchNetwork(m=>LauncherDiagnostics.Record("network-cloud",m),1024L*1024*1024,4);
static string phase="idle";
static string statusText = "";
static string statusKey = "";
static string mood = "";
static string installRoot = AppDomain.CurrentDomain.BaseDirectory;
static readonly Dictionary<string, Rectangle> hits = new Dictionary<string, Rectangle>();
static string hover = null;

// ---------- localisation ----------
static readonly Dictionary<string,string[]> T = new Dictionary<string,string[]>{
    {"checking", new[]{"Проверяем обновления…","Checking for updates…","Buscando actualizaciones…"}},
    {"updated",  new[]{"Обновлено","Updated","Actualizado"}},
    {"checked",  new[]{"Проверено","Checked","Comprobado"}},
    {"errors",   new[]{"ошибок","failed","errores"}},
    {"play",     new[]{"ИГРАТЬ","PLAY","JUGAR"}},
    {"server",   new[]{"Сервер работает","Server is online","Servidor en línea"}},
    {"offline",  new[]{"Сервер недоступен","Server is offline","Servidor no disponible"}},
    {"serverchecking", new[]{"Проверяем сервер…","Checking server…","Comprobando servidor…"}},
    {"srvlabel", new[]{"ИГРОВОЙ СЕРВЕР","GAME SERVER","SERVIDOR DE JUEGO"}},
    {"online",   new[]{"игроков онлайн","players online","jugadores en línea"}},
    {"news",     new[]{"Новости","News","Noticias"}},
    {"site",     new[]{"Сайт","Website","Web"}},
    {"report",   new[]{"Сообщить о проблеме","Report a problem","Informar de un problema"}},
    {"badge",    new[]{"Классическая пошаговая MMORPG","Classic turn-based MMORPG","MMORPG clásico por turnos"}},
    {"welcome",  new[]{"Добро пожаловать в","Welcome to","Bienvenido a"}},
    {"n1t",      new[]{"Открытие сервера","Server is live","Servidor abierto"}},
    {"n1d",      new[]{"Аккаунт создаётся на сайте за минуту.","Create an account on the website in a minute.","Crea tu cuenta en la web en un minuto."}},
    {"n2t",      new[]{"HD-текстуры ×2","HD textures ×2","Texturas HD ×2"}},
    {"n2d",      new[]{"Оригинальные текстуры — в SD-версии клиента.","Original textures — in the SD client.","Texturas originales: en el cliente SD."}},
    {"n3t",      new[]{"Русский и испанский","Russian and Spanish","Español y ruso"}},
    {"n3d",      new[]{"Язык игры переключается кнопкой EN / RU / ES вверху.","Switch the game language with EN / RU / ES at the top.","Cambia el idioma del juego con EN / RU / ES arriba."}},
    {"noupd",    new[]{"Сервер обновлений недоступен — можно играть без обновления.","Update server unreachable — you can play without updating.","Servidor de actualizaciones no disponible: puedes jugar sin actualizar."}},
    {"downloading",new[]{"Скачиваем обновление","Downloading update","Descargando actualización"}},
    {"unpacking",new[]{"Устанавливаем обновление","Installing update","Instalando actualización"}},
    {"verify",   new[]{"Проверить файлы","Verify files","Comprobar archivos"}},
    {"version",  new[]{"ВЕРСИЯ ИГРЫ","GAME VERSION","VERSIÓN DEL JUEGO"}},
    {"langlabel",new[]{"ЯЗЫК ИГРЫ","GAME LANGUAGE","IDIOMA DEL JUEGO"}},
    {"dlfail",   new[]{"Не удалось скачать обновление — проверьте интернет и запустите лаунчер снова.","Could not download the update — check your connection and start the launcher again.","No se pudo descargar la actualización: revisa tu conexión y vuelve a abrir el launcher."}},
    {"ready",    new[]{"Игра обновлена, можно играть.","The game is up to date.","El juego está actualizado."}},
    {"running",  new[]{"Запускаем игру…","Starting the game…","Iniciando el juego…"}},
    {"nofiles",  new[]{"Игра не найдена: ","Game not found: ","Juego no encontrado: "}},
    {"runfail",  new[]{"Не удалось запустить игру: ","Could not start the game: ","No se pudo iniciar el juego: "}},
    {"st_check", new[]{"Проверка","Checking","Comprobación"}},
    {"st_download",new[]{"Загрузка","Downloading","Descarga"}},
    {"st_update",new[]{"Установка","Installing","Instalación"}},
    {"st_ready", new[]{"Готово","Ready","Listo"}},
    {"st_warn",  new[]{"Без обновления","Offline mode","Sin actualizar"}},
    {"st_err",   new[]{"Ошибка","Error","Error"}},
    {"settings", new[]{"Настройки","Settings","Ajustes"}},
    {"gsettings",new[]{"Настройки игры","Game settings","Ajustes del juego"}},
    {"res",      new[]{"Разрешение","Resolution","Resolución"}},
    {"mode",     new[]{"Режим экрана","Display mode","Modo de pantalla"}},
    {"full",     new[]{"Полный экран","Full screen","Pantalla completa"}},
    {"window",   new[]{"В окне","Windowed","En ventana"}},
    {"done",     new[]{"Готово","Done","Listo"}},
    {"setsaved", new[]{"Сохраняется сразу; применяется при следующем запуске игры.","Saved now; applies the next time you start the game.","Se guarda al momento; se aplica al iniciar el juego."}},
    {"setfail",  new[]{"Не удалось записать настройки — закройте игру и попробуйте снова.","Could not save settings — close the game and try again.","No se pudieron guardar los ajustes: cierra el juego e inténtalo de nuevo."}},
    {"av",       new[]{"Передайте подробности ошибки поддержке. Защиту отключать не нужно.","Send the error details to support. Keep Windows protection enabled.","Envía los detalles del error al soporte. Mantén activada la protección."}},
    {"mb",       new[]{"МБ","MB","MB"}},
    {"mbs",      new[]{"МБ/с","MB/s","MB/s"}},
    {"files",    new[]{"файлов","files","archivos"}},
    {"packcheck",new[]{"проверка пакета","checking package","comprobando paquete"}},
    {"fullprep", new[]{"Готовим установку игры…","Getting the game installation ready…","Preparando la instalación del juego…"}},
    {"fullinstall",new[]{"Скачиваем игру","Downloading the game","Descargando el juego"}},
    {"fullnone", new[]{"Не нашли файлы игры на серверах загрузки. Проверьте интернет и откройте лаунчер чуть позже.","Couldn't reach the game files on the download servers. Check your connection and open the launcher again a bit later.","No encontramos los archivos del juego en los servidores de descarga. Revisa tu conexión y abre el launcher un poco más tarde."}},
    {"fullspace",new[]{"Не хватает места на диске, освободите ещё ","Not enough disk space. Free up another ","No hay espacio suficiente en el disco. Libera otros "}},
    {"fullfail", new[]{"Часть файлов не скачалась. Откройте лаунчер ещё раз — загрузка продолжится с того же места.","Some files didn't download. Open the launcher again and the download will continue where it stopped.","Algunos archivos no se descargaron. Abre el launcher otra vez y la descarga seguirá donde se quedó."}},
    {"fullpending",new[]{"Игра скачана не до конца. Откройте лаунчер ещё раз, чтобы докачать.","The game hasn't finished downloading. Open the launcher again to finish it.","El juego no terminó de descargarse. Abre el launcher otra vez para completarlo."}},
    {"gb",       new[]{"ГБ","GB","GB"}},
};
static string statusExtra = "";

// ---------- bundled typography ----------
static readonly List<System.Drawing.Text.PrivateFontCollection> pfcs=new List<System.Drawing.Text.PrivateFontCollection>();
static readonly List<IntPtr> fontMem=new List<IntPtr>();
static float SC=1f;

static bool showSettings=false;
static bool settingsError=false;
static int[][] ResList=new int[][]{new int[]{1024,768}};
static readonly KeyValuePair<string,string>[] GameLangs=new KeyValuePair<string,string>[]{
    new KeyValuePair<string,string>("English","ESP"),
    new KeyValuePair<string,string>("\u0420\u0443\u0441\u0441\u043a\u0438\u0439","RUS"),
    new KeyValuePair<string,string>("Espa\u00f1ol","SPA")};
static int resIdx=0;
static bool fullScreen=false;

class Pack { public string kind, ver, sha, url; public int parts; public long size; }
sealed class FullFile { public string Sha,Rel; public long Size; public bool Once; }
sealed class FullPackPart {
    public string Name,Hash; public long Size; public readonly List<FullFile> Files=new List<FullFile>();
}

static readonly object netLogLock = new object();

/// <summary>
/// Mirror names are compared without regard to case, so a mirror marked dead stays excluded
/// whatever capitalisation a later list uses.
/// </summary>
static readonly HashSet<string> deadMirrors = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

static readonly ManualResetEvent gameIpDone=new ManualResetEvent(false);

static string verifyBase="";

static readonly object crashLock=new object();

static readonly TimeSpan DiagMinGap=TimeSpan.FromHours(1);

static readonly PatchNetwork fastNetwork = new PatchNetwork(m => LauncherDiagnostics.Record("network-full", m),1024L*1024*1024,4);

/// <summary>
/// Full-pack downloads use a 28 MB size with 24 as the count, unlike the 1 GB and 4 given to the
/// cloud and fast instances.
/// </summary>
static readonly PatchNetwork fullPackNetwork=new PatchNetwork(m=>LauncherDiagnostics.Record("network-full-packs",m),
    28L*1024*1024,24);
}

static class LauncherPaths {
    [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)]
    private static extern SafeFileHandle CreateFile(string name,uint access,uint share,IntPtr security,
        uint creation,uint flags,IntPtr template);

    [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)]
    private static extern uint GetFinalPathNameByHandle(SafeFileHandle handle,StringBuilder name,
        uint length,uint flags);

    sealed class RootInfo {
        public SafeFileHandle Handle;
        public string Final;
    }

    static readonly object rootLock=new object();
    private static readonly Dictionary<string,RootInfo> roots=
        new Dictionary<string,RootInfo>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Drops a trailing separator except on a bare root. "C:\Games\" becomes "C:\Games", while
    /// "C:\" stays "C:\" so it remains a valid root.
    /// </summary>
    private static string Normalize(string path) {
        string full=Path.GetFullPath(path);
        return full.Length<=Path.GetPathRoot(full).Length ? full : full.TrimEnd(Path.DirectorySeparatorChar);
    }
    /// <summary>
    /// Containment is tested against root plus a separator, so "C:\Game" does not count as
    /// containing "C:\GameData". A root that already ends in a separator, such as a drive root, is
    /// used as is.
    /// </summary>
    private static bool Under(string path,string root) {
        return path.Equals(root,StringComparison.OrdinalIgnoreCase)
            || path.StartsWith(root.EndsWith(Path.DirectorySeparatorChar.ToString())?root
                :root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Resolves the selected install root through links to its final path once per key, under the
    /// lock, and returns the cached result on later calls. Throws Win32Exception if the folder
    /// cannot be opened or resolved.
    /// </summary>
    public static string Root(string selected) {
        string key=Normalize(selected);
        lock(rootLock) {
            RootInfo known;
            if(roots.TryGetValue(key,out known))return known.Final;
            // The handle is opened without read or write access and with backup semantics so a
            // directory can be opened; it stays open in the cache afterwards, which keeps the
            // resolved root bound to the same directory object.
            SafeFileHandle handle=CreateFile(key,0x80,3,IntPtr.Zero,3,
                0x02000000,IntPtr.Zero); // OPEN_EXISTING + BACKUP_SEMANTICS
            if(handle.IsInvalid) {
                int error=Marshal.GetLastWin32Error();
                handle.Dispose();
                throw new Win32Exception(error,"Cannot open the selected install root.");
            }
            try {
                StringBuilder name=new StringBuilder(512);
                // The first call uses a 512-character buffer. If the path is longer, the return
                // value is the needed size, so the buffer is regrown once to size + 1 and the call
                // repeated.
                uint size=GetFinalPathNameByHandle(handle,name,(uint)name.Capacity,0);
                if(size>=(uint)name.Capacity) {
                    name=new StringBuilder((int)size+1);
                    size=GetFinalPathNameByHandle(handle,name,(uint)name.Capacity,0);
                }
                // Zero means failure, and a result still at or above the capacity means the path
                // grew between the two calls. Both are treated as an unresolved root rather than
                // used truncated.
                if(size==0 || size>=(uint)name.Capacity) {
                    throw new Win32Exception(Marshal.GetLastWin32Error(),
                        "Cannot resolve the selected install root.");
                }
                string final=name.ToString();
                // The final path comes back in long-path form. "\\?\UNC\server\share" becomes
                // "\\server\share" (8 prefix characters dropped, then two backslashes restored),
                // and "\\?\C:\x" becomes "C:\x", so later prefix checks compare like with like.
                if(final.StartsWith("\\\\?\\UNC\\",StringComparison.OrdinalIgnoreCase))
                    final="\\\\"+final.Substring(8);
                else if(final.StartsWith("\\\\?\\",StringComparison.OrdinalIgnoreCase))
                    final=final.Substring(4);
                final=Normalize(final);
                RootInfo created=new RootInfo{Final=final,Handle=handle};
                // Both the path as given and its resolved form are cached against the same entry.
                // A later call with either spelling then returns without reopening a handle.
                roots[key]=created;
                if(!roots.ContainsKey(final))roots[final]=created;
                return final;
            } catch {
                handle.Dispose();
                throw;
            }
        }
    }

    /// <summary>
    /// Walks each component below the boundary and rejects any that is a reparse point, so a link
    /// or junction inside the game folder cannot redirect writes. Components that do not exist yet
    /// are allowed, since update files may create them. Returns the path unchanged when every
    /// existing part is plain.
    /// </summary>
    private static string Below(string full,string boundary) {
        string current=boundary;
        string rel=full.Substring(boundary.Length).TrimStart(Path.DirectorySeparatorChar);
        // A colon below the root would name an alternate data stream or a drive, and a NUL
        // character would cut the path short in native calls, so both are refused before the walk.
        if(rel.IndexOf(':')>=0 || rel.IndexOf('\0')>=0)
            throw new InvalidDataException("Invalid file path.");
        foreach(string part in rel.Split(Path.DirectorySeparatorChar)) {
            if(part.Length==0)continue;
            current=Path.Combine(current,part);
            try {
                if((File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0)
                    throw new InvalidDataException("An update path contains a link below the install root.");
            } catch(FileNotFoundException) {}
              catch(DirectoryNotFoundException) {}
        }
        return full;
    }
    /// <summary>
    /// Picks the longest cached root that contains the path, so a nested root wins over its parent,
    /// and rebases the path onto that root's final form. A path under no known root is still
    /// checked for links from its drive root down.
    /// </summary>
    public static string CheckAbsolute(string path) {
        string full=Path.GetFullPath(path);
        string cachedKey=null;
        RootInfo cached=null;
        lock(rootLock) {
            foreach(KeyValuePair<string,RootInfo> known in roots) {
                if(!Under(full,known.Key))continue;
                if(cachedKey==null || known.Key.Length>cachedKey.Length) {
                    cachedKey=known.Key;
                    cached=known.Value;
                }
            }
            if(cached!=null)
                return Below(cached.Final+full.Substring(cachedKey.Length),cached.Final);
        }
        return Below(full,Path.GetPathRoot(full));
    }

    /// <summary>
    /// Maps a path under the root as the caller spelled it onto the resolved root. A path already
    /// under the resolved form is accepted as is, and anything under neither throws before the link
    /// walk runs.
    /// </summary>
    public static string Checked(string root,string path) {
        string from=Normalize(root), to=Root(root), full=Path.GetFullPath(path);
        if(Under(full,from))full=to+full.Substring(from.Length);
        else if(!Under(full,to))throw new InvalidDataException("Update path leaves the game folder.");
        return Below(full,to);
    }
    /// <summary>
    /// Builds a path from an update-supplied relative name. It rejects empty, rooted, colon, NUL
    /// and "." or ".." components before combining. Both slash kinds are normalised first, so
    /// "a/../b" is caught as well as "a\..\b".
    /// </summary>
    public static string Inside(string root,string relative) {
        if(String.IsNullOrEmpty(relative) || Path.IsPathRooted(relative) || relative.IndexOf(':')>=0
            || relative.IndexOf('\0')>=0)
            throw new InvalidDataException("Invalid update path.");
        relative=relative.Replace('/',Path.DirectorySeparatorChar).Replace('\\',Path.DirectorySeparatorChar);
        foreach(string part in relative.Split(Path.DirectorySeparatorChar)) {
            if(part==".." || part==".")throw new InvalidDataException("Update path leaves the game folder.");
        }
        return Checked(root,Path.Combine(Path.GetFullPath(root),relative));
    }
}

static class LauncherDiagnostics {
    const long MaxLog=256L*1024;
    static readonly object sync=new object();

    [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)]
    struct TrustFile {
        public uint size;
        public IntPtr path;
        public IntPtr file;
        public IntPtr subject;
    }
    [StructLayout(LayoutKind.Sequential)]
    struct TrustData {
        public uint size;
        public IntPtr policy;
        public IntPtr sip;
        public uint ui;
        public uint revocation;
        public uint choice;
        public IntPtr info;
        public uint action;
        public IntPtr state;
        public IntPtr url;
        public uint flags;
        public uint context;
    }
    [DllImport("wintrust.dll")]
    static extern int WinVerifyTrust(IntPtr window,ref System.Guid action,ref TrustData data);

    static string LogPath() {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "AtlanticaNX","Logs","launcher.log");
    }
    /// <summary>
    /// Appends one UTC-timestamped line in UTF-8 without a byte-order mark, under a lock so threads
    /// do not interleave lines. Returns the log path, or null if anything fails, so logging never
    /// throws into the caller.
    /// </summary>
    public static string Record(string category,string message,string directory=null) {
        try {
            string file=directory==null ? LogPath() : Path.Combine(directory,"launcher.log");
            lock(sync) {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                // Once the log reaches 256 KB, it is rotated into a single ".previous" file,
                // replacing any older one. Total disk use therefore stays near twice the limit.
                if(File.Exists(file) && new FileInfo(file).Length>=MaxLog) {
                    string previous=file+".previous";
                    if(File.Exists(previous))File.Delete(previous);
                    File.Move(file,previous);
                }
                File.AppendAllText(file,DateTime.UtcNow.ToString("o",CultureInfo.InvariantCulture)
                    +" ["+category+"] "+message+Environment.NewLine,new UTF8Encoding(false));
            }
            return file;
        } catch { return null; }
    }

    /// <summary>
    /// Checks the executable's Authenticode signature without UI, without revocation checks, and
    /// retrieving URLs only from cache, so a failed launch can be diagnosed offline. Never throws;
    /// an exception is reported as "Unavailable".
    /// </summary>
    public static string SignatureStatus(string executable) {
        const int InvalidName=-2146762496; // TRUST_E_NOSIGNATURE
        IntPtr filePointer=IntPtr.Zero;
        IntPtr infoPointer=IntPtr.Zero;
        try {
            filePointer=Marshal.StringToCoTaskMemUni(executable);
            // The file-info block must live in unmanaged memory because the trust data holds a
            // pointer to it. Both allocations are freed in the finally block whatever the outcome.
            TrustFile file=new TrustFile{size=(uint)Marshal.SizeOf(typeof(TrustFile)),path=filePointer};
            infoPointer=Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(TrustFile)));
            Marshal.StructureToPtr(file,infoPointer,false);
            TrustData data=new TrustData{
                size=(uint)Marshal.SizeOf(typeof(TrustData)),
                ui=2, // WTD_UI_NONE
                revocation=1, // WTD_REVOKE_NONE
                choice=1, // WTD_CHOICE_FILE
                info=infoPointer,
                flags=0x00001000 // WTD_CACHE_ONLY_URL_RETRIEVAL
            };
            Guid action=new Guid("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");
            int result=WinVerifyTrust(new IntPtr(-1),ref action,ref data);
            // Only zero counts as valid. The no-signature code is reported separately and every
            // other result is grouped as a verification error, with the raw HRESULT kept in hex
            // for support.
            string verdict=result==0?"ValidCached":result==InvalidName?"NotSigned":"VerificationError";
            return verdict+" (WinVerifyTrust/cache-only 0x"+result.ToString("X8",CultureInfo.InvariantCulture)+")";
        } catch(Exception ex) {
            return "Unavailable ("+ex.GetType().Name+")";
        } finally {
            if(infoPointer!=IntPtr.Zero)Marshal.FreeCoTaskMem(infoPointer);
            if(filePointer!=IntPtr.Zero)Marshal.FreeCoTaskMem(filePointer);
        }
    }

    /// <summary>
    /// Writes one launch-failure record: the full target path, native and HRESULT codes, the file's
    /// SHA-256, its Zone.Identifier line, the signature status and the exception text. Each probe
    /// catches its own errors so one failure does not lose the rest.
    /// </summary>
    public static string LaunchFailure(string executable,Exception exception,string directory=null) {
        StringBuilder message=new StringBuilder();
        message.Append("target=").Append(Path.GetFullPath(executable));
        Win32Exception native=exception as Win32Exception;
        if(native!=null)message.Append("; win32=").Append(native.NativeErrorCode);
        message.Append("; hresult=0x").Append(exception.HResult.ToString("X8",CultureInfo.InvariantCulture));
        try {
            // FileShare.ReadWrite lets the hash be taken even while another process holds the file
            // open for writing.
            using(FileStream stream=new FileStream(executable,FileMode.Open,FileAccess.Read,FileShare.ReadWrite))
            using(SHA256 digest=SHA256.Create())
                message.Append("; sha256=").Append(BitConverter.ToString(digest.ComputeHash(stream)).Replace("-",""));
        } catch { message.Append("; sha256=unavailable"); }
        try {
            // The zone is read from the alternate data stream. A missing stream is logged as
            // "not-present", distinct from a stream that exists but cannot be read.
            string zone=File.ReadAllText(executable+":Zone.Identifier");
            foreach(string raw in zone.Split('\n')) {
                string line=raw.Trim();
                if(line.StartsWith("ZoneId=",StringComparison.OrdinalIgnoreCase)) {
                    message.Append("; ").Append(line);
                    break;
                }
            }
        } catch(FileNotFoundException) { message.Append("; zone=not-present"); }
        catch { message.Append("; zone=unavailable"); }
        message.Append("; SignatureStatus=").Append(SignatureStatus(executable));
        message.AppendLine().Append(exception.ToString());
        return Record("launch",message.ToString(),directory);
    }
}
