/*
 * Tests LauncherApiService's reads against a loopback server that picks its reply by path. The
 * bootstrap config is read from api.json under a base given with or without a trailing slash. The
 * servers and news lists deserialise, with a blank news category becoming "information". The files
 * manifest request carries the preference header and sends a bearer token only while the stored
 * session is valid; the reply headers stay readable.
 */
using Project_Launcher.Services;
using Project_Launcher.Utils;

namespace Project_Launcher.Tests;

public class LauncherApiServiceTests
{
    [Theory]
    [InlineData("api")]
    [InlineData("api/")]
    public async Task BootstrapConfigIsReadFromApiJsonUnderTheBase(string basePath)
    {
        // Only /api/api.json gets a real reply, so both "api" and "api/" must resolve to that
        // path; any other join hits the 404.
        using var server = new LoopbackServer(request => request.Url!.AbsolutePath == "/api/api.json"
            ? new Reply(200, """{"urlServers":"http://x/servers","urlMonitoring":"http://x/m?ip={ip}&port={port}","launcherVersion":"1.2.3"}""")
            : new Reply(404, "{}"));

        var api = await new LauncherApiService().GetBootstrapConfigAsync(server.BaseUrl + basePath);

        Assert.Equal("http://x/servers", api.urlServers);
        Assert.Equal("http://x/m?ip={ip}&port={port}", api.urlMonitoring);
        Assert.Equal("1.2.3", api.launcherVersion);
    }

    [Fact]
    public async Task ServersAndNewsListsAreRead()
    {
        using var server = new LoopbackServer(request => request.Url!.AbsolutePath == "/servers"
            ? new Reply(200, """[{"name":"Первый","ip":"127.0.0.1","port":22003}]""")
            : new Reply(200, """[{"title":"A","description":"d","timestamp":0,"link":"","picture":"","category":"  "},{"title":"B","category":"events"}]"""));
        var service = new LauncherApiService();

        var servers = await service.GetServersAsync(server.BaseUrl + "servers");
        var news = await service.GetNewsAsync(server.BaseUrl + "news");

        var only = Assert.Single(servers);
        Assert.Equal(("Первый", "127.0.0.1", 22003), (only.name, only.ip, only.port));
        Assert.Equal(new[] { "A", "B" }, news.Select(item => item.Title));
        Assert.Equal(new[] { "information", "events" }, news.Select(item => item.Category));
    }

    [Fact]
    public async Task ManifestSendsPreferenceAndStoredTokenAndReturnsHeaders()
    {
        using var server = new LoopbackServer(_ => new Reply(200, """[{"path":"a/b.txt","md5":"00","size":3}]""",
            new Dictionary<string, string> { ["X-Launcher-Download-Mode"] = "protected" }));
        var service = new LauncherApiService();
        string url = server.BaseUrl + "files/manifest.json";

        AuthSessionStore.Save("token-1", DateTimeOffset.UtcNow.AddHours(1));
        var manifest = await service.GetFilesManifestAsync(url, true, "X-Prefer");
        // An expired token must not be sent, and after Clear no token is sent either. The three
        // requests therefore carry Bearer token-1 and then no Authorization header twice.
        AuthSessionStore.Save("token-2", DateTimeOffset.UtcNow.AddMinutes(-1));
        await service.GetFilesManifestAsync(url, false, "X-Prefer");
        AuthSessionStore.Save("token-3", DateTimeOffset.UtcNow.AddHours(1));
        AuthSessionStore.Clear();
        await service.GetFilesManifestAsync(url, false, "X-Prefer");

        var file = Assert.Single(manifest.Value);
        Assert.Equal(("a/b.txt", 3L), (file.path, file.size));
        // The header name is looked up in lower case, so GetHeader has to match without regard to
        // case.
        Assert.Equal("protected", manifest.GetHeader("x-launcher-download-mode"));
        var sent = server.Requests.ToArray();
        Assert.Equal(new[] { "true", "false", "false" }, sent.Select(request => request.Headers["X-Prefer"]));
        Assert.Equal(new[] { "Bearer token-1", null, null }, sent.Select(request => request.Headers["Authorization"]));
    }
}
