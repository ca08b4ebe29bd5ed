using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using norbeLix.BL.Services.Impl;

namespace norbeLix.Tests.BL;

public class SplunkLoggerTests
{
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [Fact]
    public async Task Information_PostsHecEventWithToken()
    {
        var port = FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var logger = new SplunkLogger($"http://127.0.0.1:{port}", "TOKEN-1", "norbelix_index");

        var contextTask = listener.GetContextAsync();
        var sendTask = logger.Information("step done", "norbelix-app");
        var context = await contextTask;
        var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
        context.Response.StatusCode = 200;
        context.Response.Close();
        await sendTask;

        Assert.Equal("POST", context.Request.HttpMethod);
        Assert.Equal("/services/collector/event", context.Request.Url!.AbsolutePath);
        Assert.Equal("Splunk TOKEN-1", context.Request.Headers["Authorization"]);
        var json = JsonDocument.Parse(body).RootElement;
        Assert.Equal("norbelix_index", json.GetProperty("index").GetString());
        Assert.Equal("norbelix-app", json.GetProperty("source").GetString());
        Assert.Equal("step done", json.GetProperty("event").GetProperty("message").GetString());
        Assert.Equal("INFO", json.GetProperty("event").GetProperty("level").GetString());
    }

    [Fact]
    public async Task Send_ToClosedPort_DoesNotThrow()
    {
        var logger = new SplunkLogger($"http://127.0.0.1:{FreePort()}", "T", "i");

        await logger.Error("lost", "norbelix-app");
    }
}
