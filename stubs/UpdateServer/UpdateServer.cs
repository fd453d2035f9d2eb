// Stand-in for the update server, an outside program: serves /versions.json, a version index whose
// LauncherPath is this server's own address of the launcher file given as the argument, and that file.
using System;
using System.IO;
using System.Net;
using System.Text;

internal static class UpdateServer
{
    private const string Prefix = "http://127.0.0.1:8765/";

    private static void Main(string[] args)
    {
        byte[] launcher = File.ReadAllBytes(args[0]);
        string launcherPath = "/" + Uri.EscapeDataString(Path.GetFileName(args[0]));
        byte[] index = Encoding.UTF8.GetBytes("{\"LauncherPath\":\"" + Prefix.TrimEnd('/') + launcherPath + "\"}");
        HttpListener listener = new();
        listener.Prefixes.Add(Prefix);
        listener.Start();
        Console.WriteLine("update server listening on " + Prefix);
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            string path = context.Request.Url.AbsolutePath;
            Console.WriteLine(context.Request.HttpMethod + " " + path);
            byte[] body = path == "/versions.json" ? index : path == launcherPath ? launcher : null;
            if (body == null) context.Response.StatusCode = 404;
            else
            {
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
            }
            context.Response.Close();
        }
    }
}
