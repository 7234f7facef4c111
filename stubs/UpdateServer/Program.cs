// Stand-in for the launcher's update mirrors, API host and crash-upload endpoint, which cannot be
// had here. Serves a folder over HTTP on 127.0.0.1 and stores uploads; nothing else.
// Usage: UpdateServer FOLDER PORT
using System;
using System.IO;
using System.Net;

static class UpdateServer
{
    static void Main(string[] args)
    {
        string root = Path.GetFullPath(args[0]);
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + args[1] + "/");
        listener.Start();
        Console.WriteLine("serving " + root + " on http://127.0.0.1:" + args[1]);
        for (;;)
        {
            HttpListenerContext c = listener.GetContext();
            try { Handle(root, c); }
            catch (Exception e) { Console.Error.WriteLine(e.Message); }
            finally { try { c.Response.Close(); } catch { } }
        }
    }

    static void Handle(string root, HttpListenerContext c)
    {
        string rel = Uri.UnescapeDataString(c.Request.Url.AbsolutePath).TrimStart('/');
        if (c.Request.HttpMethod == "POST" && rel == "crash/upload")
        {
            string dir = Path.Combine(root, "uploads");
            Directory.CreateDirectory(dir);
            string name = Path.Combine(dir, DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            using (var f = File.Create(name + ".bin")) c.Request.InputStream.CopyTo(f);
            File.WriteAllText(name + ".headers", "X-AO-Kind: " + c.Request.Headers["X-AO-Kind"] + "\nX-AO-Token: " + c.Request.Headers["X-AO-Token"] + "\n");
            c.Response.StatusCode = 200;
            return;
        }
        string path = Path.GetFullPath(Path.Combine(root, rel));
        if (c.Request.HttpMethod != "GET" || !path.StartsWith(root + Path.DirectorySeparatorChar) || !File.Exists(path))
        {
            c.Response.StatusCode = 404;
            return;
        }
        using (var f = File.OpenRead(path))
        {
            c.Response.ContentLength64 = f.Length;
            f.CopyTo(c.Response.OutputStream);
        }
    }
}
