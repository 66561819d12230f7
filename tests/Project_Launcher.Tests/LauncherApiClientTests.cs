/*
 * Checks how LauncherApiClient handles errors from a loopback server. A 503 is retried until a
 * good reply arrives. A 404 fails on the first request with the text of the body's message field.
 * A reply larger than 16 MB is refused.
 */
using System.Net;
using Project_Launcher.Services;

namespace Project_Launcher.Tests;

public class LauncherApiClientTests
{
    private readonly LauncherApiClient client = new(TimeSpan.FromSeconds(10));

    [Fact]
    public async Task TransientStatusIsRetriedUntilTheValueArrives()
    {
        int calls = 0;
        // The first request gets 503 and later ones get 200. A count of exactly 2 shows a single
        // retry, and Interlocked keeps that count exact if requests overlap.
        using var server = new LoopbackServer(_ => Interlocked.Increment(ref calls) == 1
            ? new Reply(503, "")
            : new Reply(200, "[1,2]"));

        var value = await client.GetJsonAsync<int[]>(server.BaseUrl);

        Assert.Equal(new[] { 1, 2 }, value);
        Assert.Equal(2, calls);
    }

    [Fact]
    public async Task ClientErrorFailsAtOnceWithTheServerMessage()
    {
        using var server = new LoopbackServer(_ => new Reply(404, """{"message":"Нет такого файла"}"""));

        var error = await Assert.ThrowsAsync<LauncherApiException>(() => client.GetJsonAsync<int[]>(server.BaseUrl));

        Assert.Equal("Нет такого файла", error.Message);
        Assert.Equal(HttpStatusCode.NotFound, error.StatusCode);
        Assert.Single(server.Requests);
    }

    [Fact]
    public async Task DeclaredLengthOverTheLimitIsRefused()
    {
        // The body is 16 × 1024 × 1024 spaces plus two brackets, so the declared Content-Length is
        // two bytes over the limit.
        using var server = new LoopbackServer(_ => new Reply(200, "[" + new string(' ', 16 * 1024 * 1024) + "]"));

        var error = await Assert.ThrowsAsync<LauncherApiException>(() => client.GetJsonAsync<int[]>(server.BaseUrl));

        Assert.Contains("превышает допустимый размер 16 МБ", (error.InnerException ?? error).Message);
    }
}
