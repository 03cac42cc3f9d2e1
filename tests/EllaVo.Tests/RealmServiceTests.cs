/*
 * Checks RealmService against a local HttpListener by pointing LANNOTRO_SERVER_URL at it and
 * answering each status request by hand. Answer starts a request, receives it, checks its path and
 * replies with a chosen status code and body. The test makes four calls in turn: a full answer, a
 * refused answer, a server error and no reply at all.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using EllaVo.Services;

namespace EllaVo.Tests;

public sealed class RealmServiceTests
{
    [Fact]
    public async Task ReadsRealmsFromTheConfiguredServerAndFallsBackWhenUnavailable()
    {
        // Binding to port 0 lets the system pick a free port, which is read and then released so
        // HttpListener can take it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        var baseUrl = $"http://127.0.0.1:{port}/";
        using var listener = new HttpListener();
        listener.Prefixes.Add(baseUrl);
        listener.Start();
        Environment.SetEnvironmentVariable("LANNOTRO_SERVER_URL", baseUrl);
        var service = new RealmService();

        // String values such as "true" and "12" still parse. classic feeds Frostborne and bots
        // feeds Shadowmourne, where onlinePlayers 3 gives PlayersOnline and bots 40 gives
        // BotsOnline. classic has no bots count, so its BotsOnline is null.
        var status = await Answer(listener, service, 200, """
            {"success": true, "maintenance": "true", "message": "Back soon",
             "realms": {"classic": {"online": true, "players": "12"},
                        "bots": {"online": "true", "onlinePlayers": 3, "bots": 40}}}
            """);
        Assert.True(status.ApiAvailable);
        Assert.True(status.Maintenance);
        Assert.Equal("Back soon", status.Message);
        Assert.True(status.Frostborne.Online);
        Assert.Equal(12, status.Frostborne.PlayersOnline);
        Assert.Null(status.Frostborne.BotsOnline);
        Assert.True(status.Shadowmourne.Online);
        Assert.Equal(3, status.Shadowmourne.PlayersOnline);
        Assert.Equal(40, status.Shadowmourne.BotsOnline);

        // With success false the whole reply is unusable, so Frostborne reads as offline even
        // though the realm says online.
        var refused = await Answer(listener, service, 200, """{"success": false, "realms": {"classic": {"online": true}}}""");
        Assert.False(refused.ApiAvailable);
        Assert.False(refused.Frostborne.Online);
        Assert.Equal("The launcher API returned an invalid response.", refused.ErrorMessage);

        var failed = await Answer(listener, service, 500, "{}");
        Assert.False(failed.ApiAvailable);
        Assert.Contains("500", failed.ErrorMessage);

        // The request is received but never answered, so the awaited result can only come from the
        // service giving up on its own. The response is aborted only afterwards.
        var timedOutTask = service.GetStatusAsync();
        var unanswered = await listener.GetContextAsync();
        var timedOut = await timedOutTask;
        unanswered.Response.Abort();
        Assert.False(timedOut.ApiAvailable);
    }

    private static async Task<RealmStatusSnapshot> Answer(HttpListener listener, RealmService service, int statusCode, string body)
    {
        var statusTask = service.GetStatusAsync();
        var context = await listener.GetContextAsync();
        Assert.Equal("/api/launcher/status", context.Request.Url!.AbsolutePath);

        context.Response.StatusCode = statusCode;
        var bytes = Encoding.UTF8.GetBytes(body);
        await context.Response.OutputStream.WriteAsync(bytes);
        context.Response.Close();

        return await statusTask;
    }
}
