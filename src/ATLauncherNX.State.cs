/*
 * Holds the launcher's process-wide static state, shared by every part of this partial class:
 * patch, API and site endpoints (environment variables override the built-in defaults), the colour
 * palette, live server and download progress, UI strings in three languages, and the PatchNetwork
 * instances used for downloads. Each PatchNetwork sends its log lines to
 * LauncherDiagnostics.Record under its own category. The nested Pack, FullFile and FullPackPart
 * types hold pack and file descriptions, and the lock objects, event and mirror set coordinate
 * work across threads.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;

partial class ATLauncherNX {
// ---------- remote patch configuration ----------
static readonly string[] DefaultMirrors = { "https://update.gameportal.example", "http://update.gameportal.example:8080", "http://203.0.113.10:8080" };

/// <summary>
/// GetEnvironmentVariable returns null for an unset variable, so the ?? fallbacks below apply only
/// when the variable is absent; a variable set to an empty string is kept as it is.
/// </summary>
static readonly string EnvPatchUrl = Environment.GetEnvironmentVariable("AO_PATCH_URL");
static readonly string EnvGameHost = Environment.GetEnvironmentVariable("AO_GAME_HOST");
/// <summary>
/// Starts empty; nothing in this file fills it.
/// </summary>
static List<string> Mirrors=new List<string>();
/// <summary>
/// Uses the AO_PATCH_URL override if set, otherwise the first entry of DefaultMirrors.
/// </summary>
static string PatchUrl=EnvPatchUrl??DefaultMirrors[0];
static string GameHost="game.gameportal.example";
/// <summary>
/// AO_API_URL and AO_EXE override the API base and the executable name in the same way; GameHost
/// and SiteUrl have no override here.
/// </summary>
static string ApiUrl=Environment.GetEnvironmentVariable("AO_API_URL")??"https://gameportal.example";
static string ExeName=Environment.GetEnvironmentVariable("AO_EXE")??"Atlantica.exe";
static string SiteUrl="https://gameportal.example";

// ---------- premium palette ----------
static readonly Color Bg0     = Color.FromArgb(10, 12, 17);
static readonly Color Bg1     = Color.FromArgb(15, 18, 26);
static readonly Color Surface = Color.FromArgb(20, 24, 35);
static readonly Color Surface2= Color.FromArgb(27, 32, 48);
static readonly Color Border  = Color.FromArgb(44, 50, 66);
/// <summary>
/// Gold2 is a lighter and Gold3 a darker shade of Gold; OnGold is a near-black brown.
/// </summary>
static readonly Color Gold    = Color.FromArgb(227, 184, 102);
static readonly Color Gold2   = Color.FromArgb(243, 215, 150);
static readonly Color Gold3   = Color.FromArgb(185, 132, 47);
static readonly Color OnGold  = Color.FromArgb(26, 20, 8);
static readonly Color Teal    = Color.FromArgb(95, 208, 197);
static readonly Color Text    = Color.FromArgb(236, 232, 223);
static readonly Color Muted   = Color.FromArgb(164, 169, 182);
static readonly Color Faint   = Color.FromArgb(124, 130, 145);
/// <summary>
/// Green, amber and red tones for success, warning and error states.
/// </summary>
static readonly Color Ok      = Color.FromArgb(87, 209, 138);
static readonly Color Warn    = Color.FromArgb(241, 180, 76);
static readonly Color Err     = Color.FromArgb(255, 122, 107);

static float tick = 0f;
static string lang = "en";
static bool serverUp = false;
static List<string[]> news = new List<string[]>();
/// <summary>
/// volatile makes each read of this flag fetch the latest value written by another thread instead
/// of a cached copy.
/// </summary>
static volatile bool serverChecked = false;
static int online = 0;
static string serverUpdated = "";
/// <summary>
/// Counters start at zero and hold the progress of the current file run.
/// </summary>
static int totalFiles=0, doneFiles=0, updatedFiles=0, failedFiles=0;
/// <summary>
/// Byte totals are long because sizes past 2 GiB do not fit in an int.
/// </summary>
static long totalBytes=0, doneBytes=0, spBytes=0; static double speed=0;
static DateTime spTime=DateTime.UtcNow;
static string gameVersion="";
/// <summary>
/// Starts as "hd"; the strings below mention HD and SD client builds.
/// </summary>
static string variant = "hd";
/// <summary>
/// Each network instance logs under its own category so mirror, cloud and full-install traffic can
/// be told apart. Where two extra arguments are given, they are PatchNetwork's rate in bytes per
/// second and its connection count.
/// </summary>
static readonly PatchNetwork patchNetwork=new PatchNetwork(m=>LauncherDiagnostics.Record("network",m));
/// <summary>
/// 1024L*1024*1024 is 1,073,741,824 bytes per second (1 GiB/s). The L suffix makes the product a
/// long, matching the rate argument.
/// </summary>
static readonly PatchNetwork cloudNetwork=new PatchNetwork(m=>LauncherDiagnostics.Record("network-cloud",m),1024L*1024*1024,4);
static string phase="idle";
static string statusText = "";
static string statusKey = "";
static string mood = "";
/// <summary>
/// Defaults to the folder the launcher runs from, with the trailing separator that BaseDirectory
/// normally includes.
/// </summary>
static string installRoot = AppDomain.CurrentDomain.BaseDirectory;
/// <summary>
/// Maps string keys to screen rectangles. As a static field it is shared across the whole class, so
/// entries persist until they are removed or replaced.
/// </summary>
static readonly Dictionary<string, Rectangle> hits = new Dictionary<string, Rectangle>();
/// <summary>
/// null means no key is set.
/// </summary>
static string hover = null;

// ---------- localisation ----------
static readonly Dictionary<string,string[]> Translations = new Dictionary<string,string[]>{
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
/// <summary>
/// Starts empty, so nothing is appended to the status text until it is set.
/// </summary>
static string statusExtra = "";

// ---------- bundled typography ----------
static readonly List<System.Drawing.Text.PrivateFontCollection> pfcs=new List<System.Drawing.Text.PrivateFontCollection>();
/// <summary>
/// PrivateFontCollection.AddMemoryFont needs its memory to stay valid while the fonts are used.
/// Keeping the pointers and collections in static lists holds them for the life of the process.
/// </summary>
static readonly List<IntPtr> fontMem=new List<IntPtr>();
/// <summary>
/// 1 means no scaling.
/// </summary>
static float Scale=1f;

static bool showSettings=false;
static bool settingsError=false;
/// <summary>
/// Holds one width-height pair, 1024 by 768. Any index into it other than 0 is out of range.
/// </summary>
static int[][] ResList=new int[][]{new int[]{1024,768}};
/// <summary>
/// Each pair is a display name (Key) and a short code (Value). The Value is not always derived from
/// the Key, as the first pair shows.
/// </summary>
static readonly KeyValuePair<string,string>[] GameLangs=new KeyValuePair<string,string>[]{
    new KeyValuePair<string,string>("English","ESP"),
    new KeyValuePair<string,string>("\u0420\u0443\u0441\u0441\u043a\u0438\u0439","RUS"),
    new KeyValuePair<string,string>("Espa\u00f1ol","SPA")};
/// <summary>
/// Index into ResList; 0 is its only valid value while ResList has one entry.
/// </summary>
static int resIdx=0;
static bool fullScreen=false;

/// <summary>
/// Fields are public and mutable with no checks; parts and size stay 0 until they are assigned.
/// </summary>
class Pack { public string kind, ver, sha, url; public int parts; public long size; }
/// <summary>
/// Sha and Rel are null until assigned; Once defaults to false.
/// </summary>
sealed class FullFile { public string Sha,Rel; public long Size; public bool Once; }
/// <summary>
/// Files is readonly, so the list object is fixed at construction, but items can still be added or
/// removed.
/// </summary>
sealed class FullPackPart {
    public string Name,Hash; public long Size; public readonly List<FullFile> Files=new List<FullFile>();
}

/// <summary>
/// Private object used only as a lock target, so code outside this class cannot take the same lock.
/// </summary>
static readonly object netLogLock = new object();

static readonly HashSet<string> deadMirrors = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

/// <summary>
/// Created unsignalled, so WaitOne blocks until Set is called. As a manual-reset event it stays
/// signalled until Reset, letting every later waiter through at once.
/// </summary>
static readonly ManualResetEvent gameIpDone=new ManualResetEvent(false);

/// <summary>
/// Starts empty, so anything built on it is empty until it is assigned.
/// </summary>
static string verifyBase="";

/// <summary>
/// Separate lock object from netLogLock, so holding one does not block code that takes the other.
/// </summary>
static readonly object crashLock=new object();

/// <summary>
/// One hour, held as a TimeSpan so it can be added to or compared with DateTime values directly.
/// </summary>
static readonly TimeSpan DiagMinGap=TimeSpan.FromHours(1);

/// <summary>
/// Same 1 GiB/s rate and 4 connections as cloudNetwork, but it logs under its own "network-full"
/// category so its traffic can be told apart.
/// </summary>
static readonly PatchNetwork fastNetwork = new PatchNetwork(m => LauncherDiagnostics.Record("network-full", m),1024L*1024*1024,4);

/// <summary>
/// Full-pack downloads use a rate of 28 MiB per second over 24 connections, unlike the 1 GiB per
/// second and 4 connections given to the cloud and fast instances.
/// </summary>
static readonly PatchNetwork fullPackNetwork=new PatchNetwork(m=>LauncherDiagnostics.Record("network-full-packs",m),
    28L*1024*1024,FullPackThreads);
}
