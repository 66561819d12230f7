/*
 * Tests three diagnostics paths against real files, a loopback HTTP server and the per-user pipe.
 * The startup log rolls over to a .previous file once it reaches two mebibytes. A crash report
 * reaches the webhook cut to the 2000-character limit, or comes back as not sent with the status
 * in its details. The data pipe hands a connecting client the stored token and the assembly
 * version as one JSON line.
 */
using System.IO.Pipes;
using System.Text.Json;
using Project_Launcher.Services;
using Project_Launcher.Utils;

namespace Project_Launcher.Tests;

public class DiagnosticsTests
{
    [Fact]
    public void LogIsRotatedToPreviousOnceItReachesTwoMebibytes()
    {
        string log = LauncherLog.StartupLogPath;
        string previous = log + ".previous";
        Directory.CreateDirectory(Path.GetDirectoryName(log)!);

        // The file is one byte short of two mebibytes, so the Info line crosses the limit without
        // rotating. The Warning call then finds the file at or over the limit and rotates before
        // writing.
        File.WriteAllText(log, new string('x', 2 * 1024 * 1024 - 1));
        // Removes any .previous file left by an earlier run, so the next assertion sees only this
        // test's rotation.
        File.Delete(previous);
        LauncherLog.Info("under the limit");
        Assert.False(File.Exists(previous));

        LauncherLog.Warning("after rotation");

        Assert.True(new FileInfo(previous).Length >= 2 * 1024 * 1024);
        Assert.EndsWith("under the limit" + Environment.NewLine, File.ReadAllText(previous));
        string current = File.ReadAllText(log);
        Assert.Contains("[WARN] after rotation", current);
        // The rotated log starts fresh, so it holds little more than the warning line.
        Assert.True(current.Length < 1000);
    }

    [Fact]
    public async Task CrashReportReachesTheWebhookWithinItsLimit()
    {
        using var server = new LoopbackServer(_ => new Reply(204, ""));
        Config.CRASH_WEBHOOK_URL = server.BaseUrl + "hook";

        // The 5000-character message overruns the limit, so the body is cut in BuildContent. The
        // title must still lead the content and the closing fence must still end it.
        var result = await DiscordCrashReporter.ReportAsync("Тестовый сбой", new InvalidOperationException("boom " + new string('z', 5000)), true);

        Assert.True(result.Sent);
        var (path, _, body) = Assert.Single(server.Requests);
        Assert.Equal("/hook", path);
        string content = JsonDocument.Parse(body).RootElement.GetProperty("content").GetString()!;
        Assert.StartsWith("**Тестовый сбой**", content);
        Assert.Contains("InvalidOperationException: boom", content);
        Assert.EndsWith("```", content);
        Assert.True(content.Length <= 2000);
    }

    [Fact]
    public async Task FailingWebhookGivesNotSentWithDetails()
    {
        using var server = new LoopbackServer(_ => new Reply(500, ""));
        Config.CRASH_WEBHOOK_URL = server.BaseUrl + "hook";

        var result = await DiscordCrashReporter.ReportAsync("Сбой", new Exception("x"), false);

        Assert.False(result.Sent);
        Assert.Contains("500", result.Details);
    }

    [Fact]
    public async Task DataPipeHandsEachClientTheVersionAndStoredToken()
    {
        // An expiry an hour ahead makes GetValidAccessToken return this token when the pipe serves
        // the client.
        AuthSessionStore.Save("pipe-token", DateTimeOffset.UtcNow.AddHours(1));
        LauncherDataRuntime.Start();

        using var pipe = new NamedPipeClientStream(".", LauncherDataRuntimeServer.PipeName, PipeDirection.In);
        await pipe.ConnectAsync(5000);
        // The server ends its single JSON line with a newline, so ReadLineAsync returns exactly
        // that line.
        string? line = await new StreamReader(pipe).ReadLineAsync();

        var data = JsonDocument.Parse(line!).RootElement;
        Assert.Equal("pipe-token", data.GetProperty("accessToken").GetString());
        Assert.Equal(typeof(LauncherDataRuntime).Assembly.GetName().Version!.ToString(), data.GetProperty("launcherVersion").GetString());
    }
}
