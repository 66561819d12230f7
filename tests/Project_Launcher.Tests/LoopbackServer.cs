/*
 * Runs an HttpListener on a free loopback port and answers each request on its own task. The path
 * with query, the headers and the body go into Requests before the test's handler chooses the
 * reply. The reply is written with a JSON content type and an exact Content-Length. Dispose closes
 * the listener, which ends the accept loop.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Project_Launcher.Tests;

/// <summary>
/// A small HTTP server on this machine's loopback address: each test hands it the reply, and it
/// records what the launcher sent.
/// </summary>
internal sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly Func<HttpListenerRequest, Reply> handler;

    public LoopbackServer(Func<HttpListenerRequest, Reply> handler)
    {
        this.handler = handler;
        // Port 0 lets the system choose a free port; the probe only learns its number and is
        // stopped before HttpListener binds it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://localhost:{port}/";
        listener.Prefixes.Add(BaseUrl);
        listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string BaseUrl { get; }
    public ConcurrentQueue<(string Path, WebHeaderCollection Headers, string Body)> Requests { get; } = new();

    private async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception)
            {
                // GetContextAsync throws once the listener is closed, so Dispose ends this loop
                // here.
                return;
            }

            _ = Task.Run(() => RespondAsync(context));
        }
    }

    private async Task RespondAsync(HttpListenerContext context)
    {
        try
        {
            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            // The request is recorded before the handler runs, so it is counted even when the
            // handler throws and the response is aborted.
            Requests.Enqueue((context.Request.Url!.PathAndQuery, (WebHeaderCollection)context.Request.Headers, await reader.ReadToEndAsync()));
            Reply reply = handler(context.Request);
            context.Response.StatusCode = reply.Status;
            foreach (var header in reply.Headers ?? new Dictionary<string, string>())
            {
                context.Response.Headers[header.Key] = header.Value;
            }

            byte[] body = Encoding.UTF8.GetBytes(reply.Body);
            context.Response.ContentType = "application/json";
            // Setting the length up front sends a Content-Length header, which the launcher's size
            // check can read before the body arrives.
            context.Response.ContentLength64 = body.Length;
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
        catch (Exception)
        {
            // The client may stop reading early, as the launcher does with an oversized reply.
            context.Response.Abort();
        }
    }

    public void Dispose()
    {
        listener.Close();
    }
}

internal sealed record Reply(int Status, string Body, Dictionary<string, string>? Headers = null);
