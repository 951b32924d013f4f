/*
 * Serves the tests through an HttpListener on a loopback port picked at construction. A background
 * loop reads each request's whole body, records it under a lock on Requests, and replies with
 * whatever Handler returns. The default handler answers 404 with an empty body. Requests are
 * handled one at a time, in the order they arrive.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ObreMex.Tests;

/// <summary>
/// Loopback HTTP server for the tests: answers each request through <see cref="Handler"/> and
/// records the request line and the body (read as Latin-1, so multipart file names can be found).
/// </summary>
public sealed class TestHttpServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public TestHttpServer()
    {
        Url = $"http://127.0.0.1:{FreePort()}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Task.Run(Serve);
    }

    public string Url { get; }

    public Func<string, string, (int Status, byte[] Body)> Handler { get; set; } = (_, _) => (404, Array.Empty<byte>());

    public List<(string Request, string Body)> Requests { get; } = new();

    /// <summary>
    /// Binds port 0 so the OS picks a free port, then releases it; another process could take the
    /// port before it is reused.
    /// </summary>
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // Closing the listener in Dispose makes this call throw, which ends the loop.
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }

            var request = $"{context.Request.HttpMethod} {context.Request.Url!.AbsolutePath}";
            // Each byte maps to one character, so no body byte is lost or rejected.
            using var reader = new StreamReader(context.Request.InputStream, Encoding.GetEncoding(28591));
            var body = await reader.ReadToEndAsync();
            lock (Requests) Requests.Add((request, body));

            var (status, bytes) = Handler(request, body);
            context.Response.StatusCode = status;
            context.Response.ContentLength64 = bytes.Length;
            await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
