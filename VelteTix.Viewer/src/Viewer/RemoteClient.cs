using System.Collections.Concurrent;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using VelteTix.Shared.Net;
using VelteTix.Shared.Protocol;
using VelteTix.Viewer.Remote;

namespace VelteTix.Viewer;

/// One session to a ZALDEREN Server over TLS pinned to the Server's SHA-256 certificate fingerprint (framing: Remote/Message.cs).
public sealed partial class RemoteClient : IAsyncDisposable
{
    /// <summary>
    /// Serializes writes so frames from concurrent senders never interleave on the stream.
    /// </summary>
    readonly SemaphoreSlim writeLock = new(1);
    /// <summary>
    /// Maps each request id to its waiter. ReadLoop completes the waiter and End fails all of them.
    /// </summary>
    readonly ConcurrentDictionary<long, TaskCompletionSource<Message>> pending = new();
    /// <summary>
    /// ended is an int so Interlocked can flip it exactly once. connected is volatile because other
    /// threads read it.
    /// </summary>
    TcpClient? tcp; Stream? stream; long lastId; int ended; volatile bool connected;

    public CloudIdentity? Identity { get; set; }
    public bool WaitForDesktopOptions { get; set; }
    public Welcome Welcome { get; private set; } = new([], AccessRights.None, 0);
    public bool IsConnected => connected;
    public event Action<Message>? Event;
    public event Action<string>? Disconnected;

    public async Task ConnectAsync(string host, int port, string fingerprint, Login access)
    {
        // The pin is checked first, so a malformed fingerprint fails before any socket opens.
        string pin = Pin(fingerprint);
        await StartAsync(await OpenAsync(host, port), pin, access);
    }

    /// Logs in to the gateway in "redirect" mode, asks it to join the target, then runs the target's own TLS and login inside.
    public async Task ConnectViaAsync(Computer computer, Login access, Computer gateway, Login gatewayAccess)
    {
        string pin = Pin(computer.Fingerprint);
        Stream transport = await OpenAsync(gateway.Host, gateway.Port);
        try
        {
            // The gateway's TLS is pinned to the gateway's fingerprint. The target's own TLS later
            // runs inside it, pinned to pin.
            SslStream outer = await HandshakeAsync(transport, gateway.Fingerprint, gateway.Host);
            // Reassigned so a failure disposes the TLS layer together with the socket under it.
            transport = outer;
            await ExchangeAsync(outer, "login", gatewayAccess);
            await ExchangeAsync(outer, "redirect", new { host = computer.Host, port = computer.Port });
        }
        catch { transport.Dispose(); tcp?.Dispose(); throw; }
        await StartAsync(transport, pin, access);
    }

    internal async Task StartAsync(Stream transport, string fingerprint, Login access)
    {
        try
        {
            SslStream tls = await HandshakeAsync(transport, fingerprint, "ZALDEREN-Server");
            transport = tls;
            // This client's WaitForDesktopOptions overrides whatever value the caller put in
            // access.
            Welcome = (await ExchangeAsync(tls, "login", access with { WaitForDesktopOptions = WaitForDesktopOptions })).Read<Welcome>();
            // If End ran during the handshake, the session is abandoned rather than marked
            // connected.
            if (Volatile.Read(ref ended) != 0) throw new IOException("Connection closed.");
            // stream is assigned before connected, so a writer that sees connected also finds
            // stream.
            stream = tls; connected = true;
        }
        catch { transport.Dispose(); tcp?.Dispose(); throw; }
        // The read loop starts only after login. Until then, ExchangeAsync reads the answers
        // directly.
        _ = Task.Run(() => ReadLoop(stream));
    }

    public static async Task<(string Fingerprint, string ServerFingerprint)> ProbeAsync(string host, int port, CancellationToken ct)
    {
        using TcpClient probe = new();
        string? seen = null;
        // Cancelling closes the socket, which breaks the pending await. The catch below reports
        // that as cancellation.
        using (ct.Register(probe.Close))
            try
            {
                await probe.ConnectAsync(host, port);
                using SslStream tls = new(probe.GetStream(), false, (_, certificate, _, _) => (seen = certificate is null ? null : PinnedTls.Hash(certificate)) is not null);
                await tls.AuthenticateAsClientAsync(host, null, SslProtocols.Tls12, false);
            }
            catch (Exception) when (ct.IsCancellationRequested) { throw new OperationCanceledException(ct); }
            catch (ObjectDisposedException error) { throw new IOException(error.Message, error); }
        if (seen is null) throw new AuthenticationException("The remote computer sent no certificate.");
        // Hash is taken as 64 hex characters and grouped into 32 colon-separated pairs, e.g.
        // "AB12…" becomes "AB:12:…".
        return (string.Join(":", Enumerable.Range(0, 32).Select(index => seen.Substring(index * 2, 2))), seen);
    }

    public Task SendAsync(string type, object? data = null, byte[]? bytes = null, CancellationToken token = default) =>
        WriteAsync(Wire.Encode(type, 0, 0, data, null, bytes), token);

    /// Sends a request and returns its answer; a refusal throws InvalidOperationException with the Server's text.
    public async Task<Message> RequestAsync(string type, object? data = null, CancellationToken token = default)
    {
        // Ids start at 1, because 0 marks messages that need no answer.
        long id = Interlocked.Increment(ref lastId);
        // Asynchronous continuations keep the caller's code off the read loop's thread when
        // ReadLoop completes the answer.
        TaskCompletionSource<Message> answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
        // The waiter is registered before writing, so a fast answer still finds it.
        pending[id] = answer;
        Message reply;
        try
        {
            await WriteAsync(Wire.Encode(type, id, 0, data, null, null), token).ConfigureAwait(false);
            // Cancelling only stops waiting, because the request has already been sent. The
            // finally below drops the id in every case.
            using (token.Register(() => answer.TrySetCanceled()))
                reply = await answer.Task.ConfigureAwait(false);
        }
        finally { pending.TryRemove(id, out _); }
        return reply.Error is null ? reply : throw new InvalidOperationException(reply.Error);
    }

    /// <summary>
    /// Ends the session synchronously. Repeated calls do nothing.
    /// </summary>
    public ValueTask DisposeAsync() { End("Connection closed."); return default; }

    async Task WriteAsync(byte[] frame, CancellationToken token)
    {
        // The stream is captured before taking the lock, so a disconnected session fails without
        // waiting.
        Stream current = connected && stream is { } open ? open : throw new IOException("The session is not connected.");
        await writeLock.WaitAsync(token).ConfigureAwait(false);
        // Any failure ends the session. Non-IO errors are rethrown as IOException, and
        // cancellation as OperationCanceledException.
        try
        {
            // Cancelling mid-write ends the whole session, since a partly written frame would
            // break the framing for every later message.
            using (token.Register(() => End("The remote computer stopped receiving.")))
            {
                await current.WriteAsync(frame, 0, frame.Length).ConfigureAwait(false);
                await current.FlushAsync().ConfigureAwait(false);
            }
        }
        catch (Exception) when (token.IsCancellationRequested) { throw new OperationCanceledException(token); }
        catch (Exception error) when (error is not IOException) { End(error.Message); throw new IOException(error.Message, error); }
        catch (IOException error) { End(error.Message); throw; }
        finally { writeLock.Release(); }
    }

    async Task ReadLoop(Stream tls)
    {
        string reason = "Connection closed.";
        try
        {
            // A null message is a clean end of stream. Answers to ids that are no longer pending
            // are dropped, and messages without a reply go to Event.
            while (await Wire.ReadAsync(tls).ConfigureAwait(false) is { } message)
                if (message.Reply != 0) { if (pending.TryRemove(message.Reply, out var waiter)) waiter.TrySetResult(message); }
                else Event?.Invoke(message);
        }
        catch (Exception error) { reason = error is EndOfStreamException ? reason : error.Message; }
        // A plain end of stream is reported as "Connection closed."; other errors report their own
        // message.
        End(reason);
    }

    void End(string reason)
    {
        // Only the first call proceeds. Later calls, such as the read loop ending after
        // DisposeAsync, return here.
        if (Interlocked.Exchange(ref ended, 1) != 0) return;
        connected = false;
        try { stream?.Dispose(); tcp?.Dispose(); } catch (Exception) { }
        // Every request still waiting fails with the same reason.
        foreach (var waiter in pending.Values) waiter.TrySetException(new IOException(reason));
        Disconnected?.Invoke(reason);
    }

    async Task<Stream> OpenAsync(string host, int port)
    {
        // Kept in a field so End and the connect failure paths can dispose the socket.
        tcp = new TcpClient();
        try { await tcp.ConnectAsync(host, port); return tcp.GetStream(); }
        catch { tcp.Dispose(); throw; }
    }

    static Task<SslStream> HandshakeAsync(Stream transport, string fingerprint, string host) =>
        PinnedTls.ConnectAsync(transport, Pin(fingerprint), host, "The remote computer's certificate does not match the saved fingerprint: its identity changed. Verify the new fingerprint with its owner before connecting.");

    static async Task<Message> ExchangeAsync(Stream tls, string type, object data)
    {
        // A fixed id of 1 is enough here, since these exchanges happen one at a time before
        // ReadLoop starts.
        byte[] frame = Wire.Encode(type, 1, 0, data, null, null);
        await tls.WriteAsync(frame, 0, frame.Length); await tls.FlushAsync();
        Task<Message?> read = Wire.ReadAsync(tls);
        // The read is limited to 30 seconds. Disposing the stream ends the read that is left
        // waiting.
        if (await Task.WhenAny(read, Task.Delay(30000)) != read) { tls.Dispose(); throw new TimeoutException("The remote computer did not answer."); }
        Message answer = await read ?? throw new IOException("The remote computer closed the connection.");
        return answer.Error is null ? answer : throw new InvalidOperationException(answer.Error);
    }

    internal static string Pin(string fingerprint)
    {
        // Normalizes input such as "ab cd:ef…" to "ABCDEF…". A SHA-256 fingerprint is 32 bytes,
        // which is 64 hex characters.
        string value = fingerprint.Replace(" ", "").Replace(":", "").ToUpperInvariant();
        return value.Length == 64 && value.All(Uri.IsHexDigit) ? value
            : throw new ArgumentException("Enter the Server's SHA-256 certificate fingerprint (64 hexadecimal characters) in Connection Properties.");
    }
}
