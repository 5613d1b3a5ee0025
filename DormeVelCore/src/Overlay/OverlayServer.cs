using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Channels;

namespace DormeVel.Core.Overlay;

/// <summary>A standing <c>localhost</c> HTTP server that publishes overlay state and serves the
/// companion page.</summary>
/// <remarks>
/// Binding to port <c>0</c> lets the OS pick the port and dodges the "<c>HttpListener</c> needs a
/// URL ACL" trap on Windows.
/// </remarks>
public sealed class OverlayServer : IDisposable
{
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(5);
    private const int MaxRequestBytes = 8192;
    private const int MaxClients = 32;

    private readonly string _page;
    // The bind address stays IPv4 loopback so nothing off this machine can reach the
    // overlay. Browsers resolve `localhost` to both families and may try IPv6 first, so a
    // listener on 127.0.0.1 alone surfaces as a spurious ERR_CONNECTION_REFUSED in DevTools.
    // A second listener on ::1 closes that gap without widening the exposure.
    private readonly List<TcpListener> _listeners = [];
    private readonly ConcurrentDictionary<Channel<string>, byte> _clients = new();
    private readonly CancellationTokenSource _cts = new();
    private volatile string _state = "{}";

    public OverlayServer(string page, int port)
    {
        _page = page;

        var primary = new TcpListener(IPAddress.Loopback, port);
        primary.Start();
        _listeners.Add(primary);

        // Read back from the socket because the constructor's port may be 0; the IPv6 listener
        // below must reuse this exact number.
        Port = ((IPEndPoint)primary.LocalEndpoint).Port;

        try
        {
            // Binding ::1 to the port the first one won keeps it loopback-only and stops
            // browsers' ::1 attempts from reporting connection refused. If the host has IPv6
            // disabled we just skip this one.
            var secondary = new TcpListener(IPAddress.IPv6Loopback, Port);
            secondary.Start();
            _listeners.Add(secondary);
        }
        catch (SocketException)
        {
            // IPv6 unavailable on this host. Overlay still works on the IPv4 listener.
        }

        foreach (var listener in _listeners)
        {
            // Fire-and-forget: each accept loop runs until Dispose cancels or stops its listener,
            // and it reports nothing back.
            _ = AcceptAsync(listener);
        }
    }

    /// <summary>The port actually bound, which is what you want when asking the OS for one.</summary>
    public int Port { get; }

    public string Url => $"http://localhost:{Port}/";

    public int ClientCount => _clients.Count;

    /// <summary>Handles a <c>POST /look</c> body: <see langword="true"/> when a point was accepted.</summary>
    public Func<string, bool>? LookPosted { get; set; }

    /// <summary>Broadcasts a new state snapshot. Safe to call from any thread.</summary>
    public void Publish(string json)
    {
        // Saved first so an /events stream opened between this write and the loop still starts
        // from the newest snapshot.
        _state = json;
        // Slow clients are protected by their channels, so broadcasting never blocks.
        foreach (var client in _clients.Keys)
        {
            // Each channel holds one item and drops the oldest, so TryWrite replaces a pending
            // snapshot rather than queueing behind it.
            client.Writer.TryWrite(json);
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        foreach (var listener in _listeners)
        {
            listener.Stop();
        }

        foreach (var client in _clients.Keys)
        {
            // Completing the writer makes WaitToReadAsync return false, which ends that client's
            // event loop.
            client.Writer.TryComplete();
        }
        _clients.Clear();
    }

    private async Task AcceptAsync(TcpListener listener)
    {
        while (!_cts.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync(_cts.Token);
            }
            catch (Exception exception)
                when (exception is OperationCanceledException or ObjectDisposedException or SocketException)
            {
                // Cancellation, a stopped listener and socket errors all end this listener's loop
                // for good; nothing restarts it.
                break;
            }

            // Each connection is served off to the side; a slow browser must not block the next accept.
            _ = HandleAsync(client);
        }
    }

    private async Task HandleAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                client.NoDelay = true;
                var stream = client.GetStream();
                var request = await ReadRequestAsync(stream);
                if (request is null)
                {
                    return;
                }

                var (method, path, headers, body) = request.Value;

                // Loopback binding is the real boundary; this also stops DNS rebinding pages
                // (a hostile site pointed at 127.0.0.1) from reading the overlay or posting to /look.
                var host = headers.GetValueOrDefault("Host");
                // A missing Host header fails here as well, because IsLocalHost rejects null and
                // empty values.
                if (!IsLocalHost(host))
                {
                    await WriteAsync(stream, 403, "text/plain", "Forbidden");
                    return;
                }

                // This is checked before the GET-only gate, so /look is the only route that
                // accepts POST.
                if (method == "POST" && path == "/look")
                {
                    await HandleLookAsync(stream, headers, body);
                    return;
                }

                if (method != "GET")
                {
                    await WriteAsync(stream, 405, "text/plain", "Method not allowed");
                    return;
                }

                switch (path)
                {
                    case "/" or "/overlay":
                        await WriteAsync(stream, 200, "text/html; charset=utf-8", _page);
                        break;

                    case "/state":
                        await WriteAsync(stream, 200, "application/json; charset=utf-8", _state);
                        break;

                    case "/events":
                        await StreamEventsAsync(stream);
                        break;

                    default:
                        await WriteAsync(stream, 404, "text/plain", "Not found");
                        break;
                }
            }
            catch (Exception exception)
                when (exception is IOException or SocketException or ObjectDisposedException or OperationCanceledException)
            {
                // The browser went away mid-request. Nothing to do about it.
            }
        }
    }

    private async Task HandleLookAsync(NetworkStream stream, Dictionary<string, string> headers, string? body)
    {
        // Only JSON is accepted, which forces a cross-origin browser to preflight first;
        // the Origin, when present, must be this server itself.
        var contentType = headers.GetValueOrDefault("Content-Type") ?? "";
        var json = contentType.StartsWith("application/json", StringComparison.OrdinalIgnoreCase);
        var origin = headers.GetValueOrDefault("Origin");
        var sameOrigin = origin is null
            || (Uri.TryCreate(origin, UriKind.Absolute, out var uri)
                && uri.Scheme == Uri.UriSchemeHttp
                && IsLocalHost(uri.Authority)
                && uri.Port == Port);
        if (!json || !sameOrigin)
        {
            await WriteAsync(stream, 403, "text/plain", "Forbidden");
            return;
        }

        // A handler that is unset, or that returns false, both give 400.
        if (body is null || LookPosted?.Invoke(body) != true)
        {
            await WriteAsync(stream, 400, "text/plain", "Bad request");
            return;
        }

        // 204 carries an empty body, and Content-Length: 0 is still written.
        await WriteAsync(stream, 204, "text/plain", "");
    }

    private async Task StreamEventsAsync(NetworkStream stream)
    {
        // Caps the number of open event streams.
        if (_clients.Count >= MaxClients)
        {
            await WriteAsync(stream, 503, "text/plain", "Too many connections");
            return;
        }

        // Keep only the latest state so a slow client never falls behind.
        var channel = Channel.CreateBounded<string>(new BoundedChannelOptions(1)
        {
            FullMode = BoundedChannelFullMode.DropOldest
        });
        _clients.TryAdd(channel, 0);

        try
        {
            const string Header =
                "HTTP/1.1 200 OK\r\nContent-Type: text/event-stream; charset=utf-8\r\n"
                + "Cache-Control: no-cache\r\nConnection: keep-alive\r\n\r\nretry: 2000\n\n";
            await stream.WriteAsync(Encoding.UTF8.GetBytes(Header), _cts.Token);
            // A new stream gets the current snapshot at once instead of waiting for the next
            // Publish.
            await SendAsync(stream, "data: " + _state + "\n\n");

            while (!_cts.IsCancellationRequested)
            {
                // The linked source is rebuilt on every pass, so the 15 s heartbeat is counted
                // from the last thing sent.
                using var wait = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
                wait.CancelAfter(HeartbeatInterval);
                string text;
                try
                {
                    if (!await channel.Reader.WaitToReadAsync(wait.Token))
                    {
                        break;
                    }

                    // Another reader never shares this channel, but TryRead can still miss if the
                    // item was replaced; the loop then just waits again.
                    if (!channel.Reader.TryRead(out var update))
                    {
                        continue;
                    }
                    text = "data: " + update + "\n\n";
                }
                catch (OperationCanceledException) when (!_cts.IsCancellationRequested)
                {
                    text = ": ping\n\n"; // Keeps proxies and strict EventSource clients from timing out.
                }

                await SendAsync(stream, text);
            }
        }
        finally
        {
            // Runs on disconnect, shutdown or write failure, so a dead stream stops counting
            // against MaxClients.
            _clients.TryRemove(channel, out _);
        }
    }

    private async Task SendAsync(NetworkStream stream, string text)
    {
        await stream.WriteAsync(Encoding.UTF8.GetBytes(text), _cts.Token);
        await stream.FlushAsync(_cts.Token);
    }

    private async Task<(string Method, string Path, Dictionary<string, string> Headers, string? Body)?> ReadRequestAsync(
        NetworkStream stream)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
        timeout.CancelAfter(RequestTimeout);

        var buffer = new byte[MaxRequestBytes];
        var length = 0;
        int end;
        // The scan restarts from the start of the buffer after every read. This is quadratic but
        // bounded by the 8192-byte cap.
        while ((end = IndexOfHeaderEnd(buffer, length)) < 0)
        {
            if (length == buffer.Length)
            {
                return null; // Headers implausibly large: refuse rather than buffer without limit.
            }

            // The timeout covers the whole request, headers and body together, not each read
            // separately.
            var read = await stream.ReadAsync(buffer.AsMemory(length), timeout.Token);
            if (read == 0)
            {
                return null;
            }
            length += read;
        }

        var lines = Encoding.ASCII.GetString(buffer, 0, end).Split("\r\n");
        // A request line is "METHOD PATH VERSION", so any path containing a raw space is rejected.
        var head = lines[0].Split(' ');
        if (head.Length != 3)
        {
            return null;
        }

        var path = head[1];
        var query = path.IndexOf('?');
        if (query >= 0)
        {
            path = path[..query]; // Routes are exact, so the query is ignored rather than 404ed.
        }

        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines.Skip(1))
        {
            var colon = line.IndexOf(':');
            if (colon > 0)
            {
                // Repeated headers keep only the last value; names are case-insensitive through
                // the dictionary comparer.
                headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
            }
        }

        string? body = null;
        if (int.TryParse(headers.GetValueOrDefault("Content-Length"), out var bodyLength) && bodyLength > 0)
        {
            // end points at the first CR of CRLFCRLF, so the body starts 4 bytes later.
            var start = end + 4;
            if (bodyLength > buffer.Length - start)
            {
                // The limit is checked before reading, so a large declared Content-Length is
                // refused without waiting for the data.
                return null; // The body must fit in what is left of the buffer.
            }

            // Bytes already read past the headers count toward the body. The read length is capped
            // so a pipelined next request is never pulled in.
            while (length < start + bodyLength)
            {
                var read = await stream.ReadAsync(buffer.AsMemory(length, start + bodyLength - length), timeout.Token);
                if (read == 0)
                {
                    return null;
                }
                length += read;
            }
            // Bytes after the body, if any, are ignored because the connection always closes after
            // one response.
            body = Encoding.UTF8.GetString(buffer, start, bodyLength);
        }

        return (head[0], path, headers, body);
    }

    private static int IndexOfHeaderEnd(byte[] buffer, int length)
    {
        // Starts at 3 so all four compared indices are in range. It returns -1 until a full
        // CRLFCRLF has arrived.
        for (var index = 3; index < length; index++)
        {
            if (buffer[index - 3] == 13 && buffer[index - 2] == 10 && buffer[index - 1] == 13 && buffer[index] == 10)
            {
                return index - 3;
            }
        }
        return -1;
    }

    internal static bool IsLocalHost(string? host)
    {
        if (string.IsNullOrEmpty(host))
        {
            return false;
        }

        // `Host` is `name[:port]` with IPv6 bracketed, so split off the port first.
        string bare;
        // A bracketed form like "[::1]:5000" yields "::1"; an unbracketed IPv6 address would be
        // cut at its first colon and fail.
        if (host.StartsWith('['))
        {
            var close = host.IndexOf(']');
            if (close < 0)
            {
                return false;
            }
            bare = host[1..close];
        }
        else
        {
            var colon = host.IndexOf(':');
            bare = colon < 0 ? host : host[..colon];
        }

        // Only literal loopback names match; any other alias for the loopback address is refused.
        return bare.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || bare == "127.0.0.1"
            || bare == "::1";
    }

    private static async Task WriteAsync(NetworkStream stream, int status, string contentType, string body)
    {
        var reason = status switch
        {
            200 => "OK",
            204 => "No Content",
            400 => "Bad Request",
            403 => "Forbidden",
            404 => "Not Found",
            405 => "Method Not Allowed",
            _ => "Service Unavailable",
        };

        var bytes = Encoding.UTF8.GetBytes(body);
        var head = $"HTTP/1.1 {status} {reason}\r\n"
            + $"Content-Type: {contentType}\r\nContent-Length: {bytes.Length}\r\n"
            + "Cache-Control: no-store\r\nConnection: close\r\n\r\n";

        // No cancellation token is passed here; a stalled write is ended only by the socket
        // failing or the client closing.
        await stream.WriteAsync(Encoding.ASCII.GetBytes(head));
        await stream.WriteAsync(bytes);
    }
}
