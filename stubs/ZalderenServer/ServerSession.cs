// Stand-in: one session of the ZALDEREN Server stand-in (see ZalderenServer.cs for how handlers answer and push).
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace VelteTix.Stubs;

internal sealed class ServerSession(Stream stream)
{
    static readonly string[] Modes = ["control", "view", "files", "chat", "terminal", "shutdown", "message", "voice", "redirect"];
    readonly SemaphoreSlim writeLock = new(1);
    readonly CancellationTokenSource ended = new();
    DesktopOptions? options; long acked; Process? shell; (int Columns, int Rows) size = (80, 24);
    internal readonly Picture Picture = new();
    internal Login Login { get; private set; } = null!;
    internal bool ClipboardSync => options?.Clipboard == true && Control;
    bool Control => Login.Mode is "control";

    internal async Task SendAsync(string type, object? data = null, byte[]? bytes = null) => await WriteAsync(ServerWire.Encode(type, 0, data, null, bytes));
    internal async Task ReplyAsync(ServerMessage request, object? data = null, byte[]? bytes = null) => await WriteAsync(ServerWire.Encode("answer", request.Id, data ?? new { }, null, bytes));
    internal async Task TrySendAsync(string type, object data) { try { await SendAsync(type, data); } catch (Exception) { } }

    async Task WriteAsync(byte[] frame)
    {
        await writeLock.WaitAsync();
        try { await stream.WriteAsync(frame); await stream.FlushAsync(); }
        finally { writeLock.Release(); }
    }

    internal async Task RunAsync()
    {
        if (await ServerWire.ReadAsync(stream) is not { Type: "login" } first) return;
        Login login = first.Read<Login>();
        string? refusal = login.Version != 1 ? "This Server speaks session protocol version 1."
            : !Modes.Contains(login.Mode) ? $"This Server does not offer the '{login.Mode}' mode."
            : login.Authentication == "cloud" ? CloudLink.Accept(login) ? null : "The ZALDEREN cloud did not grant this session."
            : login.CurrentCredentials ? "This Server cannot use the Viewer's Windows credentials: enter a user name and password."
            : !string.Equals(login.Username, ZalderenServer.User, StringComparison.OrdinalIgnoreCase) || login.Password != ZalderenServer.Password
                ? "Access denied: the user name or password is incorrect."
            : login.Mode == "redirect" && !ZalderenServer.Gateway ? "This Server does not forward connections to other computers." : null;
        Console.WriteLine($"login {login.Username} ({login.Mode}, {login.Authentication}): {refusal ?? "accepted"}");
        if (refusal is not null) { await WriteAsync(ServerWire.Encode("answer", first.Id, null, refusal, null)); return; }
        Login = login;
        await ReplyAsync(first, new { monitors = ZalderenServer.Monitors, rights = ZalderenServer.Rights, desktopSupportVersion = 1 });
        if (login.Mode == "redirect") { await RedirectAsync(); return; }
        lock (ZalderenServer.Sessions) ZalderenServer.Sessions.Add(this);
        if (!login.WaitForDesktopOptions) options = new(0, 70, ZalderenServer.Monitors[0].Width, 10, false, 24, 0, true);
        Task frames = login.Mode is "control" or "view" ? StreamFramesAsync() : Task.CompletedTask;
        try
        {
            while (await ServerWire.ReadAsync(stream) is { } message)
                if (message.Id == 0) await DispatchAsync(message);
                else _ = Task.Run(async () =>
                {
                    try { await DispatchAsync(message); }
                    catch (Exception error) { try { await WriteAsync(ServerWire.Encode("answer", message.Id, null, error.Message, null)); } catch (Exception) { } }
                });
        }
        finally
        {
            ended.Cancel();
            lock (ZalderenServer.Sessions) ZalderenServer.Sessions.Remove(this);
            StopShell();
            await frames;
            Console.WriteLine($"session ended: {login.Username} ({login.Mode})");
        }
    }

    async Task RedirectAsync()
    {
        if (await ServerWire.ReadAsync(stream) is not { Type: "redirect" } request) return;
        var target = request.Data;
        string host = target.GetProperty("host").GetString() ?? "";
        using TcpClient next = new();
        try
        {
            if (host is not ("127.0.0.1" or "localhost")) throw new SocketException((int)SocketError.HostUnreachable);
            await next.ConnectAsync(host, target.GetProperty("port").GetInt32());
        }
        catch (SocketException error) { await WriteAsync(ServerWire.Encode("answer", request.Id, null, "The gateway cannot reach that computer: " + error.Message, null)); return; }
        Console.WriteLine($"gateway: forwarding {Login.Username} to {target}");
        await ReplyAsync(request);
        NetworkStream onward = next.GetStream();
        await Task.WhenAny(stream.CopyToAsync(onward), onward.CopyToAsync(stream));
    }

    async Task DispatchAsync(ServerMessage message)
    {
        switch (message.Type)
        {
            case "options":
                DesktopOptions next = message.Read<DesktopOptions>();
                next = next with { Monitor = Math.Clamp(next.Monitor, 0, ZalderenServer.Monitors.Length - 1) };
                bool clipboardStarts = next.Clipboard && options?.Clipboard != true;
                options = next;
                Console.WriteLine($"options: monitor {next.Monitor + 1}, quality {next.Quality}, width {next.Width}, {next.FrameRate} fps, {next.ColorBits}-bit colours, clipboard {(next.Clipboard ? "on" : "off")}");
                if (clipboardStarts && ClipboardSync) await SendAsync("clipboard", new { text = ZalderenServer.Clipboard });
                break;
            case "frame.ack": acked = Math.Max(acked, message.Data.GetProperty("sequence").GetInt64()); break;
            case "input":
                InputEvent input = message.Read<InputEvent>();
                if (!Control) { Console.WriteLine("input refused: view-only session"); break; }
                if (Picture.Apply(input) is { } seen) Console.WriteLine("input: " + seen);
                break;
            case "sas":
                Require(Control && ZalderenServer.Rights.HasFlag(AccessRights.Sas), "Ctrl+Alt+Del");
                Console.WriteLine($"sas: Ctrl+Alt+Del requested ({++Picture.Sas})");
                await ReplyAsync(message);
                break;
            case "clipboard.set":
                Require(Control && ZalderenServer.Rights.HasFlag(AccessRights.ClipboardSync), "Clipboard sync");
                ZalderenServer.SetClipboard(message.Data.GetProperty("text").GetString() ?? "", this);
                break;
            case "support.status": await ReplyAsync(message, ZalderenServer.SupportState()); break;
            case "support.annotation":
                Require(Control && ZalderenServer.Rights.HasFlag(AccessRights.ScreenControl), "Support tools");
                DesktopAnnotation annotation = message.Read<DesktopAnnotation>();
                lock (ZalderenServer.Support)
                    if (annotation.Kind == AnnotationKind.Clear) ZalderenServer.Annotations.Clear();
                    else if (annotation.Points is [_, ..] && annotation.Surface is not null) ZalderenServer.Annotations.Add(annotation);
                    else throw new InvalidOperationException("An annotation needs a place on the screen.");
                Console.WriteLine($"annotation: {annotation.Kind} {annotation.Points?.Length ?? 0} point(s) {annotation.Text}");
                await ReplyAsync(message, ZalderenServer.SupportState());
                break;
            case "support.privacy":
                Require(Control && ZalderenServer.Rights.HasFlag(AccessRights.ScreenControl), "Support tools");
                await ReplyAsync(message, ZalderenServer.RequestPrivacy(message.Read<DesktopPrivacyRequest>().Mode));
                break;
            case "chat":
                Require(ZalderenServer.Rights.HasFlag(AccessRights.Chat), "Chat");
                string line = message.Data.GetProperty("text").GetString() ?? "";
                Console.WriteLine($"chat from {Login.Username}: {line}");
                await SendAsync("chat", new { text = $"Remote user: I read \"{line}\" ({line.Length} characters)." });
                break;
            case "message":
                string text = message.Data.GetProperty("text").GetString()?.Trim() ?? "";
                Require(ZalderenServer.Rights.HasFlag(AccessRights.Message) && text.Length > 0, "An empty message");
                Console.WriteLine($"message for the user: {text}");
                await ReplyAsync(message);
                break;
            case "power":
                string action = message.Data.GetProperty("mode").GetString() ?? "";
                Require(ZalderenServer.Rights.HasFlag(AccessRights.Power) && action is "shutdown" or "restart" or "logoff" or "lock" or "cancel", "That power action");
                Console.WriteLine($"power: {action} requested (stand-in: not carried out)");
                await ReplyAsync(message, new { accepted = action });
                break;
            case "terminal.start": Require(ZalderenServer.Rights.HasFlag(AccessRights.RemoteShell), "Remote shell"); StartShell(); await ReplyAsync(message); break;
            case "terminal.input": if (shell is not null && message.Bytes is not null) { await shell.StandardInput.BaseStream.WriteAsync(message.Bytes); await shell.StandardInput.BaseStream.FlushAsync(); } break;
            case "terminal.resize": size = (message.Data.GetProperty("columns").GetInt32(), message.Data.GetProperty("rows").GetInt32()); Resize(); break;
            case "terminal.stop": StopShell(); await ReplyAsync(message); break;
            default:
                if (message.Type.StartsWith("files.") || message.Type.StartsWith("voice.")) { await FilesAndVoice.HandleAsync(this, message); break; }
                throw new InvalidOperationException($"This Server does not know the request '{message.Type}'.");
        }
    }

    static void Require(bool allowed, string what) { if (!allowed) throw new InvalidOperationException(what + " is not allowed in this session."); }

    void StartShell()
    {
        StopShell();
        ProcessStartInfo start = new("script", "-qfec /bin/sh /dev/null") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
        start.Environment["TERM"] = "xterm";
        Process process = Process.Start(start)!;
        shell = process;
        Console.WriteLine("terminal: /bin/sh started");
        _ = Task.Run(async () =>
        {
            byte[] buffer = new byte[8192];
            for (int read, chunks = 0; (read = await process.StandardOutput.BaseStream.ReadAsync(buffer)) > 0;)
            {
                if (chunks++ == 0) Resize();
                await TrySendBytesAsync(buffer[..read]);
            }
            await TrySendBytesAsync("\r\n[the shell ended]\r\n"u8.ToArray());
        });
    }

    async Task TrySendBytesAsync(byte[] bytes) { try { await SendAsync("terminal.output", null, bytes); } catch (Exception) { } }

    void Resize()
    {
        (int columns, int rows) = size;
        try
        {
            // The shell's terminal is the pseudo-terminal `script` made; set its size as a terminal window would.
            string child = File.ReadAllText($"/proc/{shell?.Id}/task/{shell?.Id}/children").Split(' ')[0];
            string terminal = new FileInfo($"/proc/{child}/fd/0").LinkTarget ?? "";
            Process.Start("stty", $"-F {terminal} cols {columns} rows {rows}")?.WaitForExit();
            Console.WriteLine($"terminal: {columns} x {rows}");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception) { }
    }

    void StopShell() { try { shell?.Kill(true); } catch (InvalidOperationException) { } shell = null; }

    async Task StreamFramesAsync()
    {
        long sequence = 0; int generation = -1; uint[]? previous = null;
        try
        {
            while (!ended.IsCancellationRequested)
            {
                DesktopOptions? current = options;
                if (current is null || !current.Frames || sequence - acked >= 3) { await Task.Delay(20, ended.Token); continue; }
                MonitorInfo monitor = ZalderenServer.Monitors[current.Monitor];
                (int width, int height, uint[] pixels) = Picture.Render(current, monitor, Login.Mode);
                bool key = previous is null || previous.Length != pixels.Length || generation != current.Generation;
                (int x, int y, int w, int h) = key ? (0, 0, width, height) : Changed(previous!, pixels, width, height);
                if (w > 0)
                {
                    using MemoryStream packed = new();
                    using (DeflateStream deflate = new(packed, CompressionLevel.Fastest))
                        for (int row = y; row < y + h; row++) deflate.Write(MemoryMarshal.AsBytes(pixels.AsSpan(row * width + x, w)));
                    await SendAsync("frame", new FrameInfo(++sequence, key, current.Monitor, width, height, x, y, w, h), packed.ToArray());
                    (previous, generation) = (pixels, current.Generation);
                }
                await Task.Delay(1000 / Math.Clamp(current.FrameRate, 1, 20), ended.Token);
            }
        }
        catch (Exception error) when (error is OperationCanceledException or IOException or ObjectDisposedException) { }
    }

    static (int X, int Y, int Width, int Height) Changed(uint[] before, uint[] after, int width, int height)
    {
        int top = -1, bottom = -1, left = width, right = -1;
        for (int row = 0; row < height; row++)
        {
            Span<uint> a = before.AsSpan(row * width, width), b = after.AsSpan(row * width, width);
            if (a.SequenceEqual(b)) continue;
            if (top < 0) top = row;
            bottom = row;
            left = Math.Min(left, a.CommonPrefixLength(b));
            for (int column = width - 1; column > right; column--) if (a[column] != b[column]) { right = column; break; }
        }
        return top < 0 ? (0, 0, 0, 0) : (left, top, right - left + 1, bottom - top + 1);
    }
}
