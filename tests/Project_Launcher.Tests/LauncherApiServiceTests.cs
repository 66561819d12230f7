using Project_Launcher.Services;

namespace Project_Launcher.Tests;

public class LauncherApiServiceTests
{
    [Theory]
    [InlineData("api")]
    [InlineData("api/")]
    public async Task BootstrapConfigIsReadFromApiJsonUnderTheBase(string basePath)
    {
        using var server = new LoopbackServer(request => request.Url!.AbsolutePath == "/api/api.json"
            ? new Reply(200, """{"urlServers":"http://x/servers","urlMonitoring":"http://x/m?ip={ip}&port={port}","launcherVersion":"1.2.3"}""")
            : new Reply(404, "{}"));

        var api = await new LauncherApiService().GetBootstrapConfigAsync(server.BaseUrl + basePath);

        Assert.Equal("http://x/servers", api.urlServers);
        Assert.Equal("http://x/m?ip={ip}&port={port}", api.urlMonitoring);
        Assert.Equal("1.2.3", api.launcherVersion);
    }
}
