// Stand-in for ZALDEREN Server (not the product), local only:
//   dotnet run --project stubs -- server --port P --user U --password PW [--monitors 2] [--gateway] [--deny transfer,voice]
//       [--auto-approve-after SECONDS]
// Prints "fingerprint: <SHA-256 of its certificate>" and "listening on 127.0.0.1:P". Lines typed on stdin: approve | deny
// (a pending privacy request), chat TEXT (to every session), clip TEXT (the remote clipboard).
// Handlers beside this file (FilesAndVoice.HandleAsync(session, message)): answer a request with
// `await session.ReplyAsync(message, data, bytes)`; throw to refuse it (the exception's text is what the Viewer shows);
// push an event with `await session.SendAsync(type, data, bytes)`. message.Read<T>() reads the camelCase JSON data,
// message.Bytes is the binary part, message.Id != 0 means the Viewer waits for an answer; session.Login is the Viewer's login.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace VelteTix.Stubs;

internal static partial class ZalderenServer
{
    static X509Certificate2? certificate;
    internal static X509Certificate2 Certificate => certificate ??= MakeCertificate();
    internal static string Fingerprint => Convert.ToHexString(SHA256.HashData(Certificate.RawData));
    internal static int Port { get; private set; }
    internal static string User = "", Password = "";
    internal static string? Files;
    internal static bool Gateway;
    internal static int AutoApproveAfter = -1;
    internal static AccessRights Rights = (AccessRights)1023;
    internal static MonitorInfo[] Monitors = [new("Display 1", 1280, 800)];
    internal static readonly List<ServerSession> Sessions = [];
    internal static string Clipboard = "";
    // The remote computer's support state: one privacy screen and one set of annotations, whichever session asks.
    internal static readonly object Support = new();
    internal static DesktopPrivacyMode Privacy, PendingPrivacy;
    internal static DesktopPrivacyNotice Notice;
    internal static readonly List<DesktopAnnotation> Annotations = [];

    internal static async Task<int> RunAsync(string[] args)
    {
        if (args.Option("--user") is not { } user || args.Option("--password") is not { } password)
        {
            Console.Error.WriteLine("usage: server --port P --user U --password PW [--monitors 2] [--gateway] [--deny transfer,voice,...] [--auto-approve-after S]");
            return 2;
        }
        (User, Password, Gateway, Files) = (user, password, args.Contains("--gateway"), args.Option("--files"));
        if (args.Option("--monitors") == "2") Monitors = [.. Monitors, new("Display 2", 1024, 768)];
        if (args.Option("--auto-approve-after") is { } seconds) AutoApproveAfter = int.Parse(seconds);
        foreach (string right in (args.Option("--deny") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
            Rights &= ~Enum.Parse<AccessRights>(right, true);
        TcpListener listener = new(IPAddress.Loopback, int.Parse(args.Option("--port") ?? "0"));
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        Console.WriteLine("fingerprint: " + Fingerprint);
        Console.WriteLine($"listening on 127.0.0.1:{Port}");
        _ = CloudLink.StartAsync(args).ContinueWith(task => Console.WriteLine("cloud link: " + task.Exception!.GetBaseException().Message), TaskContinuationOptions.OnlyOnFaulted);
        _ = Task.Run(ReadConsole);
        while (true)
        {
            TcpClient client = await listener.AcceptTcpClientAsync();
            _ = Task.Run(async () => { using (client) await ServeAsync(client.GetStream()); });
        }
    }

    /// One session over any stream (a TCP connection, or a relayed one): TLS with this Server's certificate, then the session.
    internal static async Task ServeAsync(Stream transport)
    {
        try
        {
            await using SslStream tls = new(transport, false);
            await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = Certificate });
            await new ServerSession(tls).RunAsync();
        }
        catch (Exception error) when (error is IOException or System.Security.Authentication.AuthenticationException or ObjectDisposedException or SocketException) { }
        catch (Exception error) { Console.WriteLine("session failed: " + error.Message); }
    }

    static X509Certificate2 MakeCertificate()
    {
        using RSA key = RSA.Create(2048);
        CertificateRequest request = new("CN=ZALDEREN Server stand-in", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    }

    static async Task ReadConsole()
    {
        while (await Console.In.ReadLineAsync() is { } line)
        {
            string[] parts = line.Trim().Split(' ', 2);
            string rest = parts.Length > 1 ? parts[1] : "";
            switch (parts[0])
            {
                case "approve": case "deny": Decide(parts[0] == "approve"); break;
                case "chat": foreach (ServerSession session in Snapshot()) await session.TrySendAsync("chat", new { text = "Remote user: " + rest }); break;
                case "clip": SetClipboard(rest, null); break;
                case "": break;
                default: Console.WriteLine("commands: approve | deny | chat TEXT | clip TEXT"); break;
            }
        }
    }

    internal static ServerSession[] Snapshot() { lock (Sessions) return [.. Sessions]; }

    internal static void SetClipboard(string text, ServerSession? from)
    {
        Clipboard = text;
        Console.WriteLine($"clipboard: {text}");
        foreach (ServerSession session in Snapshot()) if (session != from && session.ClipboardSync) _ = session.TrySendAsync("clipboard", new { text });
    }

    internal static DesktopSupportState SupportState() { lock (Support) return new(Privacy, Notice, Annotations.Count > 0); }

    internal static DesktopSupportState RequestPrivacy(DesktopPrivacyMode mode)
    {
        lock (Support)
        {
            if (mode == DesktopPrivacyMode.Off)
            {
                if (Privacy != DesktopPrivacyMode.Off || Notice == DesktopPrivacyNotice.PendingApproval) Console.WriteLine("privacy: restored");
                (Privacy, Notice) = (DesktopPrivacyMode.Off, DesktopPrivacyNotice.Restored);
            }
            else
            {
                (PendingPrivacy, Notice) = (mode, DesktopPrivacyNotice.PendingApproval);
                Console.WriteLine($"privacy: {mode} requested; waiting for local approval (type approve or deny)");
                if (AutoApproveAfter >= 0) _ = Task.Delay(AutoApproveAfter * 1000).ContinueWith(_ => Decide(true));
            }
        }
        return SupportState();
    }

    static void Decide(bool approve)
    {
        lock (Support)
        {
            if (Notice != DesktopPrivacyNotice.PendingApproval) { Console.WriteLine("privacy: nothing is waiting for approval"); return; }
            if (approve) Privacy = PendingPrivacy;
            Notice = approve ? DesktopPrivacyNotice.None : DesktopPrivacyNotice.Rejected;
            Console.WriteLine($"privacy: {(approve ? "approved, now " + Privacy : "declined")}");
        }
    }
}
