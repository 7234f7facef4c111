/*
 * Shared fixtures for the launcher tests. `L` reaches the launcher class's static members by name,
 * resets its shared state, makes throwaway folders and free loopback ports, runs local HTTP
 * handlers, and starts a copied build as a separate process. `Site` publishes a sample site with a
 * Python script, starts the update server on it, and reads back its file lists to build game
 * folders that look fully installed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;

/// <summary>The launcher's private members, as the program joins them.</summary>
static class L
{
    /// <summary>
    /// Covers public and non-public static members, so private launcher state is reachable.
    /// </summary>
    const BindingFlags Any = BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
    // The window tests share one X connection, opened before any test starts a process.
    static L() { try { System.Windows.Forms.Screen.PrimaryScreen.ToString(); } catch { } }
    /// <summary>
    /// Uses the first method with a matching name and parameter count; argument types are not
    /// compared.
    /// </summary>
    public static object Call(string name, params object[] args)
    {
        foreach (MethodInfo m in typeof(ATLauncherNX).GetMethods(Any))
            if (m.Name == name && m.GetParameters().Length == args.Length)
                try { return m.Invoke(null, args); }
                catch (TargetInvocationException e) { throw e.InnerException; }
        // Unwrapping the inner exception lets Assert.Throws see the launcher's own exception type.
        throw new MissingMethodException(name);
    }
    public static T Get<T>(string name)
    {
        FieldInfo f = typeof(ATLauncherNX).GetField(name, Any);
        // Looks for a field first, then a property; if neither exists, GetProperty returns null
        // and the call throws.
        return f != null ? (T)f.GetValue(null) : (T)typeof(ATLauncherNX).GetProperty(name, Any).GetValue(null);
    }
    public static void Set(string name, object value)
    {
        FieldInfo f = typeof(ATLauncherNX).GetField(name, Any);
        if (f != null) f.SetValue(null, value); else typeof(ATLauncherNX).GetProperty(name, Any).SetValue(null, value);
    }
    /// <summary>Points the launcher at these mirrors and forgets what earlier tests left.</summary>
    public static void Reset(string root, string api, params string[] mirrors)
    {
        Get<List<string>>("Mirrors").Clear();
        Get<List<string>>("Mirrors").AddRange(mirrors);
        Get<HashSet<string>>("deadMirrors").Clear();
        // Patch URL falls back to the API address when no mirrors are given.
        Set("PatchUrl", mirrors.Length > 0 ? mirrors[0] : api);
        Set("ApiUrl", api);
        Set("installRoot", root);
        Set("canPlay", false);
        Set("phase", "idle");
        Set("lang", "en");
        // Zeroes the progress counters so a test's totals start fresh.
        foreach (string n in new[] { "totalFiles", "doneFiles", "updatedFiles", "failedFiles" }) Set(n, 0);
    }
    public static string Dir()
    {
        // A fresh GUID-named folder each call; nothing here deletes it.
        string d = Path.Combine(Path.GetTempPath(), "nxtest-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }
    public static string Bin { get { return AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/'); } }
    public static int FreePort()
    {
        // Port 0 lets the system pick; the listener is stopped again so the caller can bind that
        // port.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int p = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }
    /// <summary>Serves each request on a free loopback port through handle, each on a pool thread.</summary>
    public static HttpListener Serve(Action<HttpListenerContext> handle, out string url)
    {
        var http = new HttpListener();
        url = "http://127.0.0.1:" + FreePort() + "/";
        http.Prefixes.Add(url);
        http.Start();
        // GetContext throws once the listener stops, which ends this loop; handler exceptions are
        // swallowed.
        new Thread(() => {
            try { for (;;) { var c = http.GetContext(); ThreadPool.QueueUserWorkItem(_ => { try { handle(c); } catch { } }); } }
            catch { }
        }) { IsBackground = true }.Start();
        return http;
    }
    /// <summary>Runs the built launcher from a copy in dir, headless, and waits for it.</summary>
    public static void Run(string dir, string exeName, string args, Dictionary<string, string> env)
    {
        foreach (string f in new[] { "ATLauncher_NX.exe.config", "nxwinapi.so" })
            File.Copy(Path.Combine(Bin, f), Path.Combine(dir, f), true);
        // The launcher is copied under the caller's file name, so it can be run as a differently
        // named exe.
        File.Copy(Path.Combine(Bin, "ATLauncher_NX.exe"), Path.Combine(dir, exeName), true);
        // Mono reads an assembly's dllmap from the .config named after its file.
        File.Copy(Path.Combine(Bin, "ATLauncher_NX.exe.config"), Path.Combine(dir, exeName + ".config"), true);
        var psi = new ProcessStartInfo("mono", exeName + " " + args) { WorkingDirectory = dir, UseShellExecute = false };
        // DISPLAY is removed unless the caller sets it, which keeps the run headless.
        if (!env.ContainsKey("DISPLAY")) psi.EnvironmentVariables.Remove("DISPLAY");
        foreach (var kv in env) psi.EnvironmentVariables[kv.Key] = kv.Value;
        // Waits two minutes, then kills the process and throws.
        using (Process p = Process.Start(psi))
            if (!p.WaitForExit(120000)) { p.Kill(); throw new TimeoutException(exeName + " " + args); }
    }
}

/// <summary>The sample site, published by stubs/publish_site.py and served by the update server stand-in.</summary>
sealed class Site : IDisposable
{
    public readonly string Root, Url;
    readonly Process server;
    public Site(bool packs = false)
    {
        Root = L.Dir();
        int port = L.FreePort();
        Url = "http://127.0.0.1:" + port;
        // The script sits five folders above the build output.
        string script = Path.GetFullPath(Path.Combine(L.Bin, "../../../../../stubs/publish_site.py"));
        // --packs also publishes packed catalogs.
        Exec("python3", "\"" + script + "\" \"" + Root + "\" --url " + Url + " --exe \"" + Path.Combine(L.Bin, "Atlantica.exe") + "\"" + (packs ? " --packs" : ""));
        // Standard output is redirected so the constructor can wait for the server's first line.
        server = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(L.Bin, "UpdateServer.exe") + "\" \"" + Root + "\" " + port) { UseShellExecute = false, RedirectStandardOutput = true });
        server.StandardOutput.ReadLine(); // "serving ..." once listening
    }
    public static void Exec(string exe, string args)
    {
        using (Process p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false }))
            if (!p.WaitForExit(60000) || p.ExitCode != 0) throw new Exception(exe + " " + args + " failed");
    }
    /// <summary>
    /// Published files sit under nx/hd in the site root.
    /// </summary>
    public string File(string rel) { return Path.Combine(Root, "nx", "hd", rel); }
    /// <summary>The rows of full.txt (or manifest.txt): SHA-1, size, path.</summary>
    public List<string[]> Rows(string list)
    {
        var rows = new List<string[]>();
        foreach (string l in System.IO.File.ReadAllLines(File(list)))
            if (l.Length > 0 && !l.StartsWith("#")) rows.Add(l.Split('\t'));
        return rows;
    }
    /// <summary>A game folder as a full install of the given list leaves it.</summary>
    public string Game(string list, string version)
    {
        string dir = L.Dir();
        foreach (string[] r in Rows(list))
        {
            // r[2] is the path column; each file is copied from the site's files folder.
            string dest = Path.Combine(dir, r[2]);
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            System.IO.File.Copy(File("files/" + r[2]), dest);
        }
        // Writes the version marker an installed folder carries.
        System.IO.File.WriteAllText(Path.Combine(dir, "nxversion.txt"), version);
        return dir;
    }
    /// <summary>
    /// Only stops the server; the site folder stays on disk.
    /// </summary>
    public void Dispose() { try { server.Kill(); } catch { } }
}
