using System.Net;
using System.Net.Sockets;
using System.Text;
using OBVERA.Core.Interfaces;

namespace OBVERA.LocalTools.Ignition;

/// <summary>
/// A loopback HTTP listener used for the OAuth callback: the browser is
/// redirected here after the CalbeTor sign-in and the callback is handed to
/// the same validation as the protocol callback. Binds loopback only
/// (127.0.0.1) on the first free port of [FirstPort, LastPort].
/// </summary>
public sealed class LoopbackCallbackListener : IDisposable
{
    /// <summary>
    /// The range holds 11 ports (38473 to 38483 inclusive), and the sign-in site must accept a
    /// redirect to each of them.
    /// </summary>
    public const int FirstPort = 38473;
    public const int LastPort = 38483;

    /// <summary>Request guard: a callback redirect is a single short GET request.</summary>
    private const int MaxRequestBytes = 16 * 1024;

    private readonly TcpListener _listener;
    private readonly ILoggingService _logger;
    private readonly Func<string, CallbackVerdict> _handleCallback;

    public int Port { get; }

    public string RedirectUri => $"http://127.0.0.1:{Port}/auth/callback";

    private LoopbackCallbackListener(TcpListener listener, int port, ILoggingService logger, Func<string, CallbackVerdict> handleCallback)
    {
        _listener = listener;
        Port = port;
        _logger = logger;
        _handleCallback = handleCallback;
    }

    /// <summary>
    /// Binds to loopback on the first free port of the documented range;
    /// returns null when the whole range is taken.
    /// </summary>
    public static LoopbackCallbackListener? TryStart(
        ILoggingService logger, Func<string, CallbackVerdict>? handleCallback = null)
    {
        // Each port is tried in order, so the lowest free port wins and RedirectUri has to be read
        // from this instance after TryStart.
        for (int port = FirstPort; port <= LastPort; port++)
        {
            var candidate = new TcpListener(IPAddress.Loopback, port);
            try
            {
                candidate.Start();
                return new LoopbackCallbackListener(
                    candidate, port, logger,
                    handleCallback ?? (uri => ProtocolActivationService.HandleCallback(uri)));
            }
            catch (SocketException)
            {
                // Stop releases the socket of the failed candidate before the next port is probed.
                candidate.Stop(); // port taken — probe the next one
            }
        }
        return null;
    }

    /// <summary>
    /// Accepts connections until <paramref name="ct"/> is cancelled, serving
    /// each one in its own task so a slow client cannot block the next.
    /// </summary>
    public async Task RunAsync(CancellationToken ct)
    {
        // Stopping the listener on cancel makes a pending accept throw, and the filter below turns
        // that into a normal return.
        using var registration = ct.Register(() => _listener.Stop());
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync(ct);
            }
            catch (Exception e) when (ct.IsCancellationRequested
                                      || e is ObjectDisposedException
                                          or SocketException
                                          or InvalidOperationException)
            {
                return; // listener stopped/disposed — normal shutdown
            }

            // Each client is served in a detached task, so errors are caught inside it and never
            // reach RunAsync.
            _ = Task.Run(async () =>
            {
                // The client is disposed here because the accept loop keeps no reference to it.
                using var _ = client;
                try
                {
                    await ServeAsync(client, ct);
                }
                catch (Exception e) when (e is IOException or SocketException or OperationCanceledException)
                {
                    // peer hung up / read timed out
                }
                catch (Exception e)
                {
                    _logger.Log(Microsoft.Extensions.Logging.LogLevel.Error,
                        $"Sign-in callback on 127.0.0.1:{Port} failed: {e.Message}");
                }
            }, CancellationToken.None);
        }
    }

    private async Task<bool> ServeAsync(TcpClient client, CancellationToken ct)
    {
        // Clients that stay silent are dropped after 2 s.
        using var readTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The 2 s limit covers only reading the request line. Responses are written with the outer
        // token, so they are not cut short.
        readTimeout.CancelAfter(TimeSpan.FromSeconds(2));
        var stream = client.GetStream();

        // We only ever serve a single GET request, so the request line is all we need.
        var requestLine = await ReadRequestLineAsync(stream, readTimeout.Token);
        if (requestLine is null) return false;

        // A request line such as "GET /auth/callback?state=x HTTP/1.1" splits into the method, the
        // target and the version.
        var parts = requestLine.Split(' ');
        if (parts.Length < 2 || !string.Equals(parts[0], "GET", StringComparison.Ordinal))
        {
            await WriteResponseAsync(stream, 405, "Not supported", ct);
            return false;
        }

        var target = parts[1];
        var query = target.IndexOf('?');
        var pathPart = query >= 0 ? target[..query] : target;
        // The query part keeps its leading '?', so it can be appended straight onto the scheme URI
        // below.
        var queryPart = query >= 0 ? target[query..] : "";

        // Only the callback path is ours; everything else (favicon.ico, …) is
        // answered quietly and does not consume the callback.
        if (!string.Equals(pathPart.TrimEnd('/'), "/" + UriProtocolRegistration.CallbackPath,
                StringComparison.OrdinalIgnoreCase))
        {
            await WriteResponseAsync(stream, 404, "Not found", ct);
            return false;
        }

        var verdict = _handleCallback(UriProtocolRegistration.Scheme + "://" +
                                      UriProtocolRegistration.CallbackPath + queryPart);
        var accepted = verdict == CallbackVerdict.Accepted;
        _logger.Log(accepted ? Microsoft.Extensions.Logging.LogLevel.Information
                             : Microsoft.Extensions.Logging.LogLevel.Warning,
            $"Sign-in callback on 127.0.0.1:{Port}: {verdict}");

        // Both verdicts return 200, and only the page text tells the user whether sign-in worked.
        await WriteResponseAsync(stream, 200,
            accepted
                ? Page("You're signed in", "Go back to CalbeTor Song Manager 2. You can close this tab.")
                : Page("Sign-in didn't match", "This doesn't match the sign-in OBVERA2 started, or it took too long. Start the sign-in again from the app."),
            ct);
        return accepted;
    }

    /// <summary>
    /// Reads until the end of the request headers and returns the request line;
    /// null when the client closed early or sent a runaway request.
    /// </summary>
    private static async Task<string?> ReadRequestLineAsync(NetworkStream stream, CancellationToken ct)
    {
        var buffer = new byte[4096];
        var received = new MemoryStream();
        // The size check runs before each read, so the buffer can pass MaxRequestBytes by up to
        // one 4096-byte chunk before the loop ends.
        while (received.Length < MaxRequestBytes)
        {
            var read = await stream.ReadAsync(buffer, ct);
            if (read == 0) break;
            received.Write(buffer, 0, read);
            // The whole buffer is decoded again after every read, which stays cheap only because
            // of the 16 KiB cap.
            var text = Encoding.ASCII.GetString(received.GetBuffer(), 0, (int)received.Length);
            if (text.Contains("\r\n\r\n", StringComparison.Ordinal))
                return text[..text.IndexOf("\r\n", StringComparison.Ordinal)];
        }
        return null;
    }

    private static async Task WriteResponseAsync(NetworkStream stream, int status, string body, CancellationToken ct)
    {
        // Any status other than 200 or 404 is given the 405 reason phrase.
        var reason = status switch { 200 => "OK", 404 => "Not Found", _ => "Method Not Allowed" };
        var payload = Encoding.UTF8.GetBytes(body);
        var head = $"HTTP/1.1 {status} {reason}\r\n" +
                   "Content-Type: text/html; charset=utf-8\r\n" +
                   $"Content-Length: {payload.Length}\r\n" +
                   "Cache-Control: no-store\r\nReferrer-Policy: no-referrer\r\nConnection: close\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(head), ct);
        await stream.WriteAsync(payload, ct);
        await stream.FlushAsync(ct);
    }

    private static string Page(string heading, string text) =>
        "<!DOCTYPE html><html lang=\"en\"><head><meta charset=\"utf-8\">" +
        "<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">" +
        $"<title>{WebUtility.HtmlEncode(heading)} - OBVERA2</title>" +
        "<style>:root{color-scheme:dark}body{margin:0;min-height:100vh;display:grid;place-items:center;" +
        "background:#1e1e2e;color:#e0e0e0;font-family:system-ui,'Segoe UI',sans-serif}" +
        "main{max-width:26rem;padding:2rem;text-align:center}h1{font-size:1.35rem;margin:0 0 .75rem}" +
        "p{color:#9e9e9e;line-height:1.5;margin:0}</style></head><body><main>" +
        $"<h1>{WebUtility.HtmlEncode(heading)}</h1><p>{WebUtility.HtmlEncode(text)}</p>" +
        "</main></body></html>";

    public void Dispose() => _listener.Stop();
}
