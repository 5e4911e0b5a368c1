// Stand-in for the DALNOTRA2 patch server, a game's server that can't be had here (see README).
// Serves one folder on 127.0.0.1: GET /patchlist.txt lists its files at that moment
// (path<TAB>CRC-32 as 8 hex digits<TAB>size, path relative with '/'); any other path serves that file, or 404.
// Usage: dotnet run --project stubs/PatchServer -- <folder> [port, default 8080]
using System;
using System.IO;
using System.IO.Hashing;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SeltaNix.Stubs;

public static class PatchServer
{
    public static void Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: PatchServer <folder> [port]");
            Environment.Exit(2);
        }
        int port = args.Length > 1 ? int.Parse(args[1]) : 8080;
        using var listener = Start(args[0], port);
        Console.WriteLine("Serving " + Path.GetFullPath(args[0]) + " on http://127.0.0.1:" + port + "/");
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>Starts serving <paramref name="folder"/>; stop it by closing the listener.</summary>
    public static HttpListener Start(string folder, int port)
    {
        folder = Path.GetFullPath(folder);
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch { return; }
                _ = Task.Run(() => Serve(folder, context));
            }
        });
        return listener;
    }

    static void Serve(string folder, HttpListenerContext context)
    {
        using var response = context.Response;
        string path = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath).TrimStart('/');
        string file = Path.Combine(folder, path);
        byte[] body;
        if (path == "patchlist.txt") body = Encoding.UTF8.GetBytes(PatchList(folder));
        else if (File.Exists(file)) body = File.ReadAllBytes(file);
        else { response.StatusCode = 404; return; }
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body);
    }

    static string PatchList(string folder)
    {
        var list = new StringBuilder();
        foreach (var file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
        {
            byte[] data = File.ReadAllBytes(file);
            list.Append(Path.GetRelativePath(folder, file).Replace('\\', '/')).Append('\t')
                .Append(Crc32.HashToUInt32(data).ToString("X8")).Append('\t')
                .Append(data.Length).Append('\n');
        }
        return list.ToString();
    }
}
