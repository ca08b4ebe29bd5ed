/*
 * Checks the logger's event post against a loopback server, and checks that a post to a closed
 * port ends without an exception.
 */
using System.Net;
using System.Text.Json;
using norbeLix.BL.Services.Impl;

namespace norbeLix.Tests.BL;

public class SplunkLoggerTests
{
    [Fact]
    public async Task Information_PostsHecEventWithToken()
    {
        // The handler completes this source with the first request and its body, which the test
        // awaits after logging.
        var received = new TaskCompletionSource<(HttpListenerRequest Request, string Body)>();
        using var server = new LoopbackServer(async context =>
            received.SetResult((context.Request, await new StreamReader(context.Request.InputStream).ReadToEndAsync())));
        var logger = new SplunkLogger(server.Address, "TOKEN-1", "norbelix_index");

        await logger.Information("step done", "norbelix-app");
        var (request, body) = await received.Task;

        Assert.Equal("POST", request.HttpMethod);
        // The event path is expected under the address the logger was given.
        Assert.Equal("/services/collector/event", request.Url!.AbsolutePath);
        Assert.Equal("Splunk TOKEN-1", request.Headers["Authorization"]);
        var json = JsonDocument.Parse(body).RootElement;
        Assert.Equal("norbelix_index", json.GetProperty("index").GetString());
        Assert.Equal("norbelix-app", json.GetProperty("source").GetString());
        Assert.Equal("step done", json.GetProperty("event").GetProperty("message").GetString());
        Assert.Equal("INFO", json.GetProperty("event").GetProperty("level").GetString());
    }

    [Fact]
    public async Task Send_ToClosedPort_DoesNotThrow()
    {
        // The probe listener inside FreePort is already stopped, so nothing answers on this port
        // and the post finds no server.
        var logger = new SplunkLogger($"http://127.0.0.1:{LoopbackServer.FreePort()}", "T", "i");

        await logger.Error("lost", "norbelix-app");
    }
}
