/*
 * Runs an HttpListener on a loopback port chosen by FreePort and passes each request to the given
 * handler on its own task. The constructor starts an accept loop that ends once Dispose closes the
 * listener and the pending accept throws. When the handler returns, the response is closed; when
 * it throws, the connection is aborted instead.
 */
using System.Net;
using System.Net.Sockets;

namespace norbeLix.Tests;

/// <summary>
/// An HTTP server on a free loopback port that hands each request to the test.
/// </summary>
public sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public string Address { get; }

    public LoopbackServer(Func<HttpListenerContext, Task> handle)
    {
        Address = $"http://127.0.0.1:{FreePort()}/";
        _listener.Prefixes.Add(Address);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); } catch (Exception) { return; }
                // Each request gets its own task, so a handler that holds its response open does
                // not stop the next request from being accepted.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await handle(context);
                        context.Response.Close();
                    }
                    catch (Exception)
                    {
                        context.Response.Abort();
                    }
                });
            }
        });
    }

    /// <summary>
    /// Serves the folder's files as they are; anything else is 404.
    /// </summary>
    public static LoopbackServer ForFolder(string folder) => new(async context =>
    {
        // The URL path, minus its leading slash, is taken as a file name inside the folder.
        var path = Path.Combine(folder, context.Request.Url!.AbsolutePath.TrimStart('/'));
        if (!File.Exists(path))
        {
            context.Response.StatusCode = 404;
            return;
        }
        var bytes = await File.ReadAllBytesAsync(path);
        // The length is set before writing, so the response goes out with a Content-Length header.
        context.Response.ContentLength64 = bytes.Length;
        await context.Response.OutputStream.WriteAsync(bytes);
    });

    public static int FreePort()
    {
        // Port 0 lets the system pick an unused port, which is read back and then released for the
        // caller.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose() => _listener.Close();
}
