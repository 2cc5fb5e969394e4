// Stand-in for the product's update repository, for runs and tests on this machine.
// Serves the files of one folder over HTTP on 127.0.0.1: GET /update/EvoAgent answers with the
// file <folder>/update/EvoAgent (the update info JSON), GET /EvoAgent/x.zip with <folder>/EvoAgent/x.zip.
// Usage: UpdateServer.exe <folder> <port>
using System;
using System.IO;
using System.Net;
using System.Threading;

public sealed class UpdateServer : IDisposable
{
    readonly HttpListener listener = new HttpListener();
    readonly string root;

    public UpdateServer(string folder, int port)
    {
        root = Path.GetFullPath(folder);
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    void Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = listener.GetContext(); }
            catch (Exception) { return; }
            var path = Path.GetFullPath(Path.Combine(root, Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/')));
            using (var response = context.Response)
            {
                if (!path.StartsWith(root) || !File.Exists(path))
                {
                    response.StatusCode = 404;
                    continue;
                }
                var bytes = File.ReadAllBytes(path);
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
        }
    }

    public void Dispose()
    {
        listener.Close();
    }

    static void Main(string[] args)
    {
        using (new UpdateServer(args[0], int.Parse(args[1])))
        {
            Console.WriteLine($"Serving {args[0]} on http://127.0.0.1:{args[1]}/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
