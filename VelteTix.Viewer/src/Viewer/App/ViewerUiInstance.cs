using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using VelteTix.Shared;

namespace VelteTix.Viewer;

/// <summary>What a launch asks the Viewer to do: open a saved connection in a mode, or just show the window.</summary>
public sealed record ViewerLaunchRequest(string? ConnectionId, string Mode);

/// <summary>
/// One Viewer window per user. The first instance listens on a loopback port and records the port with a random token in
/// its data folder; a later launch hands its request to that port and exits.
/// </summary>
internal sealed class ViewerUiInstance : IDisposable
{
    private sealed record Envelope(string Token, string? ConnectionId, string Mode);

    private static string LockFile => Path.Combine(AppFiles.Root, "viewer.instance");
    private readonly TcpListener listener;
    private readonly string token;
    private readonly Control marshal = new();
    private readonly Action<ViewerLaunchRequest> launch;

    private ViewerUiInstance(TcpListener listener, string token, Action<ViewerLaunchRequest> launch)
    {
        this.listener = listener;
        this.token = token;
        this.launch = launch;
        // The handle is created on the constructing thread, so BeginInvoke from the listener
        // threads runs launch on that thread. BeginInvoke needs an existing handle.
        marshal.CreateControl();
        _ = marshal.Handle;
        _ = Task.Run(ListenAsync);
    }

    public static bool Valid(ViewerLaunchRequest request) =>
        MainForm.IsMode(request.Mode) && (request.ConnectionId is null ||
            request.ConnectionId.Length is > 0 and <= 64 && request.ConnectionId.All(c => c < 128 && char.IsLetterOrDigit(c) || c is '-' or '_'));

    /// <summary>Becomes the running instance, or returns null when another one answers.</summary>
    public static ViewerUiInstance? TryAcquire(Action<ViewerLaunchRequest> launch)
    {
        Directory.CreateDirectory(AppFiles.Root);
        // Port 0 lets the system pick a free loopback port. The port is then written to the lock
        // file.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var token = Guid.NewGuid().ToString("N");
        for (var attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                // CreateNew fails if the file exists, so only one process can claim the lock file.
                using (var file = new FileStream(LockFile, FileMode.CreateNew, FileAccess.Write))
                using (var writer = new StreamWriter(file))
                    writer.Write(((IPEndPoint)listener.LocalEndpoint).Port + " " + token);
                return new ViewerUiInstance(listener, token, launch);
            }
            catch (IOException) when (File.Exists(LockFile))
            {
                // Probes the running instance with an empty mode. If it answers, this launch gives
                // up. If it does not answer twice, 200 ms apart, the file is treated as stale and
                // deleted, and the claim is tried again (3 attempts in all).
                if (Send(null)) break;
                Thread.Sleep(200);
                if (Send(null)) break;
                try { File.Delete(LockFile); } catch (IOException) { }
            }
        }
        // Reached when another instance answered or all attempts failed.
        listener.Stop();
        return null;
    }

    /// <summary>Hands a request to the running instance; false when none answers.</summary>
    public static bool ActivateExisting(ViewerLaunchRequest request) => Send(request);

    private static bool Send(ViewerLaunchRequest? request)
    {
        try
        {
            var parts = File.ReadAllText(LockFile).Split(' ');
            using var client = new TcpClient();
            // A lock file without exactly two parts, or no connection within 2 s, counts as no
            // instance. A bad port raises FormatException, which is caught below.
            if (parts.Length != 2 || !client.ConnectAsync(IPAddress.Loopback, int.Parse(parts[0])).Wait(2000)) return false;
            using var stream = client.GetStream();
            stream.ReadTimeout = stream.WriteTimeout = 3000;
            var writer = new StreamWriter(stream) { AutoFlush = true };
            // The token from the lock file proves the caller can read this user's data folder. An
            // empty mode marks a liveness probe.
            writer.WriteLine(JsonSerializer.Serialize(new Envelope(parts[1], request?.ConnectionId, request?.Mode ?? "")));
            return new StreamReader(stream).ReadLine() == "ok";
        }
        catch (Exception error) when (error is IOException or SocketException or FormatException or AggregateException or UnauthorizedAccessException) { return false; }
    }

    private async Task ListenAsync()
    {
        while (true)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(); }
            catch (Exception error) when (error is ObjectDisposedException or SocketException or InvalidOperationException) { return; }
            _ = Task.Run(() => Answer(client));
        }
    }

    private void Answer(TcpClient client)
    {
        using (client)
        {
            try
            {
                using var stream = client.GetStream();
                stream.ReadTimeout = stream.WriteTimeout = 3000;
                var line = new StreamReader(stream).ReadLine();
                var envelope = line is null ? null : JsonSerializer.Deserialize<Envelope>(line);
                // A wrong or missing token gets no reply, so the sender sees false.
                if (envelope?.Token != token) return;
                var request = new ViewerLaunchRequest(envelope.ConnectionId, envelope.Mode);
                // An empty mode is a probe: it is answered "ok" without launching anything. An
                // invalid request gets no reply.
                if (request.Mode.Length > 0)
                {
                    if (!Valid(request)) return;
                    marshal.BeginInvoke(launch, request);
                }
                new StreamWriter(stream) { AutoFlush = true }.WriteLine("ok");
            }
            catch (Exception error) when (error is IOException or JsonException or InvalidOperationException) { }
        }
    }

    public void Dispose()
    {
        listener.Stop();
        // Deletes the file only while it still ends with this instance's token. A file written by
        // a newer instance is left alone.
        try { if (File.Exists(LockFile) && File.ReadAllText(LockFile).EndsWith(token, StringComparison.Ordinal)) File.Delete(LockFile); }
        catch (IOException) { }
        marshal.Dispose();
    }
}
