// Stand-in for the game's patch server and the launcher API, for the tests: a small HttpListener on
// 127.0.0.1 that serves the files of one folder by their path (the query is ignored), 404 for the rest.
using System.Net;
using System.Net.Sockets;

namespace DreamLauncher.Stubs;

public sealed class FileServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public FileServer(string folder)
    {
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}/";
        free.Stop();
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = ServeAsync(folder);
    }

    public string Url { get; }

    private async Task ServeAsync(string folder)
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch
            {
                return;
            }

            var file = Path.Combine(folder, Uri.UnescapeDataString(context.Request.Url!.AbsolutePath.TrimStart('/')));
            if (File.Exists(file))
            {
                await using var stream = File.OpenRead(file);
                await stream.CopyToAsync(context.Response.OutputStream);
            }
            else
            {
                context.Response.StatusCode = 404;
            }

            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
