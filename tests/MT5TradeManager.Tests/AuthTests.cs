using System.Net;
using System.Net.Sockets;
using System.Text;
using MT5TradeManager.Services;
using Xunit;

namespace MT5TradeManager.Tests;

/// <summary>Jobs 1, 2, 5-8 and 33: every account call goes through Auth.Api.</summary>
public class AuthTests
{
    /// <summary>A loopback server that answers each request with the given status and body.</summary>
    static (ApiConfig cfg, HttpListener listener) Serve(int status, string body)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var ctx = await listener.GetContextAsync();
                ctx.Response.StatusCode = status;
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                await ctx.Response.OutputStream.WriteAsync(bytes);
                ctx.Response.Close();
            }
        });
        return (new ApiConfig($"http://127.0.0.1:{port}", "client"), listener);
    }

    [Fact]
    public async Task Status_call_returns_the_servers_object()
    {
        var (cfg, listener) = Serve(200, "{\"email\":\"a@b.c\",\"required\":false}");
        using var _ = listener;
        var session = new Session(cfg, "tok", new());
        var status = await session.GetStatus(signIn: true);
        Assert.Equal("a@b.c", session.Email);
        Assert.False((bool)status["required"]!);
    }
}
