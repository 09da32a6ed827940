// Stand-in: the ZALDEREN Server stand-in's link to the cloud stand-in (stubs/Cloud), not the product.
//   server ... --cloud http://127.0.0.1:P/ [--name NAME] [--cloud-token TOKEN]
// Registers this Server (its certificate fingerprint), prints its share code, its Quick Support code and its cloud
// token (give --cloud-token to come back as the same computer, e.g. with a new certificate), stays online through the
// relay and serves each relayed session with ZalderenServer.ServeAsync. A "cloud" login passes only with a permit
// that the cloud signed for this Server, its fingerprint, the mode, the Viewer's key and the grant.
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace VelteTix.Stubs;

internal static partial class CloudLink
{
    static string serverId = "", token = "", relayHost = "";
    static int relayPort;
    static ECDsa? permitKey;

    internal static async Task StartAsync(string[] args)
    {
        if (args.Option("--cloud") is not { } cloud) return;
        using var http = new HttpClient { BaseAddress = new Uri(cloud.TrimEnd('/') + "/") };
        using var response = await http.PostAsJsonAsync("server/register",
            new { name = args.Option("--name") ?? Environment.MachineName, fingerprint = ZalderenServer.Fingerprint, token = args.Option("--cloud-token") });
        var answer = await response.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>();
        string Get(string name) => answer.GetProperty(name).ToString();
        (serverId, token, relayHost, relayPort) = (Get("serverId"), Get("token"), Get("relayHost"), answer.GetProperty("relayPort").GetInt32());
        var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(Get("permitKey")), out _);
        permitKey = key;
        string share = Get("shareCode"), support = Get("supportCode");
        Console.WriteLine($"cloud token: {token}");
        Console.WriteLine($"share code: {share[..5]}-{share[5..]}");
        Console.WriteLine($"support code: {support[..4]}-{support[4..8]}-{support[8..]}");
        _ = Task.Run(StayOnlineAsync);
    }

    static async Task StayOnlineAsync()
    {
        while (true)
        {
            try
            {
                using var control = await OpenAsync($"SERVER {serverId} {token}");
                Console.WriteLine("cloud: online");
                while (true)
                {
                    string line = await CloudService.ReadLineAsync(control);
                    if (line.StartsWith("SESSION ")) _ = Task.Run(() => RelayedAsync(line.Substring(8)));
                }
            }
            catch (Exception error) when (error is IOException or SocketException) { Console.WriteLine("cloud: offline (" + error.Message + ")"); }
            await Task.Delay(2000);
        }
    }

    static async Task RelayedAsync(string ticket)
    {
        try
        {
            await using var stream = await OpenAsync($"ACCEPT {ticket} {token}");
            await ZalderenServer.ServeAsync(stream);
        }
        catch (Exception error) when (error is IOException or SocketException) { Console.WriteLine("cloud session: " + error.Message); }
    }

    static async Task<Stream> OpenAsync(string hello)
    {
        var tcp = new TcpClient();
        await tcp.ConnectAsync(relayHost, relayPort);
        var stream = tcp.GetStream();
        await stream.WriteAsync(Encoding.ASCII.GetBytes(hello + "\n"));
        string answer = await CloudService.ReadLineAsync(stream);
        if (answer == "OK") return stream;
        stream.Dispose();
        throw new IOException(answer);
    }

    /// <summary>Checks a cloud login's permit (the form ConnectionLicenceGate reads, signed by the cloud stand-in's key).</summary>
    internal static bool Accept(Login login)
    {
        try
        {
            string[] parts = login.Permit.Split('.');
            if (permitKey is null || parts.Length != 2 ||
                !permitKey.VerifyData(Encoding.ASCII.GetBytes(parts[0]), Base64Url(parts[1]), HashAlgorithmName.SHA256)) return false;
            using var claims = JsonDocument.Parse(Base64Url(parts[0]));
            var c = claims.RootElement;
            string Claim(string name) => c.GetProperty(name).GetString() ?? "";
            return Claim("server") == serverId && Claim("fingerprint").Equals(ZalderenServer.Fingerprint, StringComparison.OrdinalIgnoreCase) &&
                   Claim("mode") == login.Mode && Claim("viewerKey") == login.ViewerPublicKey && Claim("grant") == login.GrantId &&
                   c.GetProperty("expires").GetInt64() > DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }
        catch (Exception error) when (error is FormatException or JsonException or KeyNotFoundException or InvalidOperationException) { return false; }
    }

    static byte[] Base64Url(string text) =>
        Convert.FromBase64String(text.Replace('-', '+').Replace('_', '/').PadRight(text.Length + (4 - text.Length % 4) % 4, '='));
}
