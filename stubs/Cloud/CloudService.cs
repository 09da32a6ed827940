// Stand-in for the ZALDEREN cloud service (not the product): e-mail code sign-in with two-factor, plan and billing
// answers, managed computers, pairing by share code, session permits, the relay and Quick Support, kept in memory.
// Start:  dotnet run --project stubs -- cloud --port P        (127.0.0.1 only; --port 0 picks a free port)
// Viewer: VELTETIX_CLOUD_URL=http://127.0.0.1:P/ points the Viewer at it.
// Prints: "cloud listening on http://127.0.0.1:P/ relay 127.0.0.1:R", the sign-in code it would e-mail
// ("code for EMAIL: 123456"), and each claim or visit waiting for approval.
// Billing answers unpaid: a new account has no active plan; checkout, portal and an upgrade answer Stripe addresses
// and change nothing. Only an admin request sets a plan.
// Admin requests (POST, JSON) — what a test, or the person at the remote PC, does:
//   /admin/plan    {"email","plan":"trial"|"subscribed"|"inactive","tier":"pcs5"|"pcs10"|"pcs20"|"unlimited"}
//   /admin/mfa     {"email"}  the account sets up two-factor sign-in at its next sign-in
//   /admin/approve {"id"}     approves a pending share-code claim or Quick Support visit
// The Server stand-in (stubs/ZalderenServer/CloudLink.cs) registers with POST /server/register {"name","fingerprint","token"?}.
// Relay (TCP; one line, then raw bytes): "SERVER id token" keeps a Server online and receives "SESSION ticket";
// "ACCEPT ticket token" is the Server's side of one session, "VIEWER ticket" the Viewer's; the answer is "OK" or "ERR text".
// Permits have the vendor permit's form but are signed with this stand-in's own key: they pass no licence gate.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace VelteTix.Stubs;

internal static partial class CloudService
{
    sealed class Refusal(int status, string message) : Exception(message) { public int Status = status; }
    sealed class Account { public Guid Id = Guid.NewGuid(); public string Email = "", Plan = "inactive", Tier = ""; public long TrialEndsAt, PaidUntil, LastStep; public string? Scheduled; public bool MfaRequired; public byte[]? Secret; public HashSet<string> Recovery = new(); }
    sealed class Challenge { public string Key = "", Email = "", Code = ""; public Account? Account; public byte[]? Setup; public DateTime Expires; public int Tries; }
    sealed class Server { public string Id = "", Token = "", Name = "", Fingerprint = "", ShareCode = "", SupportCode = ""; public Stream? Control; }
    sealed class Grant { public string Id = Hex(8), ServerId = "", Kind = "", Name = "", Host = "", Fingerprint = ""; public Guid Account; public int Port; public long PairedAt = Now; }
    sealed class Claim { public string Id = Hex(8), ServerId = "", Name = "", Status = "pending"; public Guid Account; }
    sealed class Visit { public string Id = Hex(8), ServerId = "", State = "requested"; public Guid Account; public TimeSpan Used; public DateTime? Since; public Uri? Receipt; public CancellationTokenSource? Link; }
    sealed record Ticket(string SessionId, string ServerId, Visit? Visit, DateTime Expires);
    sealed record Quote(Guid Account, string Tier, string Kind, long Expires);

    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    static readonly object Gate = new();
    static readonly Dictionary<string, Account> Accounts = new();
    static readonly Dictionary<string, Challenge> Challenges = new();
    static readonly Dictionary<string, (Account Account, string Key)> Sessions = new();
    static readonly Dictionary<string, Server> Servers = new();
    static readonly List<Grant> Grants = new();
    static readonly Dictionary<string, Claim> Claims = new();
    static readonly Dictionary<string, Visit> Visits = new();
    static readonly Dictionary<string, Ticket> Tickets = new();
    static readonly Dictionary<string, TaskCompletionSource<Stream>> Joins = new();
    static readonly Dictionary<string, Quote> Quotes = new();
    static readonly ECDsa PermitKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    static readonly Dictionary<string, int> Prices = new() { ["pcs5"] = 2995, ["pcs10"] = 3995, ["pcs20"] = 4995, ["unlimited"] = 9999 };
    static readonly string[] Modes = ["control", "view", "terminal", "files", "shutdown", "chat", "voice", "message", "redirect"];
    static int relayPort;
    static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    static string Hex(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes));
    static string Token() => Base64Url(RandomNumberGenerator.GetBytes(32));
    static string Base64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    internal static async Task<int> RunAsync(string[] args)
    {
        int port = int.Parse(args.Option("--port") ?? "0");
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        var relay = new TcpListener(IPAddress.Loopback, 0);
        relay.Start();
        relayPort = ((IPEndPoint)relay.LocalEndpoint).Port;
        var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        Console.WriteLine($"cloud listening on http://127.0.0.1:{port}/ relay 127.0.0.1:{relayPort}");
        _ = Task.Run(async () => { while (true) { var client = await relay.AcceptTcpClientAsync(); _ = Task.Run(() => RelayAsync(client)); } });
        while (true)
        {
            var context = await http.GetContextAsync();
            _ = Task.Run(() => HandleAsync(context));
        }
    }

    static async Task HandleAsync(HttpListenerContext context)
    {
        var request = context.Request;
        string path = request.Url!.AbsolutePath.Trim('/');
        int status = 200;
        object answer;
        try
        {
            using var buffer = new MemoryStream();
            await request.InputStream.CopyToAsync(buffer);
            byte[] body = buffer.ToArray();
            using var document = JsonDocument.Parse(body.Length == 0 ? "{}"u8.ToArray() : body);
            var data = document.RootElement;
            lock (Gate)
                answer = path.StartsWith("admin/") ? Admin(path, data)
                    : path.StartsWith("server/") ? Register(data)
                    : Viewer(path, data, Caller(request, body), request.Headers["Authorization"]);
        }
        catch (Refusal refusal) { status = refusal.Status; answer = new { error = refusal.Message }; }
        catch (Exception error) when (error is JsonException or InvalidOperationException or KeyNotFoundException or FormatException)
        { status = 400; answer = new { error = "The request is malformed." }; }
        Console.WriteLine($"{request.HttpMethod} /{path} {status}");
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(answer, Json);
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        context.Response.ContentLength64 = bytes.Length;
        await context.Response.OutputStream.WriteAsync(bytes);
        context.Response.Close();
    }

    /// <summary>The Viewer key that signed the request (see CloudIdentity.Sign), or a refusal.</summary>
    static string Caller(HttpListenerRequest request, byte[] body)
    {
        string key = request.Headers["X-VelteTix-Key"] ?? "", time = request.Headers["X-VelteTix-Time"] ?? "";
        if (request.Url!.AbsolutePath.StartsWith("/admin/") || request.Url.AbsolutePath.StartsWith("/server/")) return "";
        try
        {
            using var rsa = RSA.Create();
            rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(key), out _);
            string text = $"{request.HttpMethod}\n{request.RawUrl}\n{time}\n{Convert.ToBase64String(SHA256.HashData(body))}";
            if (rsa.KeySize >= 2048 && Math.Abs(Now - long.Parse(time)) < 300_000 &&
                rsa.VerifyData(Encoding.UTF8.GetBytes(text), Convert.FromBase64String(request.Headers["X-VelteTix-Signature"] ?? ""),
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                return key;
        }
        catch (Exception error) when (error is CryptographicException or FormatException or ArgumentException) { }
        throw new Refusal(401, "The request is not signed by this Viewer.");
    }

    static string Str(JsonElement data, string name) =>
        data.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";

    static object Viewer(string path, JsonElement data, string key, string? authorization)
    {
        switch (path)
        {
            case "auth/activate":
            {
                string email = Str(data, "email").Trim().ToLowerInvariant();
                if (!email.Contains('@') || email.Length > 254) throw new Refusal(400, "Enter a valid email address.");
                string id = Token(), code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
                Challenges[id] = new Challenge { Key = key, Email = email, Code = code, Expires = DateTime.UtcNow.AddMinutes(10) };
                Console.WriteLine($"code for {email}: {code}");
                return new { challenge = id };
            }
            case "auth/verify":
            {
                var challenge = Pending(data, key, false);
                if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Str(data, "code")), Encoding.ASCII.GetBytes(challenge.Code)))
                    throw Wrong(data, challenge, "The code is wrong or has expired.");
                Challenges.Remove(Str(data, "challenge"));
                if (!Accounts.TryGetValue(challenge.Email, out var account))
                    Accounts[challenge.Email] = account = new Account { Email = challenge.Email };
                if (account.Secret is null && !account.MfaRequired) return SignedIn(account, key, null);
                string id = Token();
                var next = new Challenge { Key = key, Account = account, Expires = DateTime.UtcNow.AddMinutes(10) };
                Challenges[id] = next;
                if (account.Secret is not null) return new { mfaRequired = true, mfaChallenge = id };
                next.Setup = RandomNumberGenerator.GetBytes(20);
                string secret = Base32(next.Setup);
                return new
                {
                    mfaRequired = true, mfaSetupRequired = true, mfaChallenge = id, secret,
                    otpauthUri = $"otpauth://totp/ZALDEREN:{Uri.EscapeDataString(account.Email)}?secret={secret}&issuer=ZALDEREN&digits=6&period=30"
                };
            }
            case "auth/mfa":
            {
                var challenge = Pending(data, key, true);
                var account = challenge.Account!;
                string code = Str(data, "code").Trim().ToUpperInvariant();
                if (challenge.Setup is not null)
                {
                    if (!Totp(challenge.Setup, code, account)) throw Wrong(data, challenge, "The authenticator code is not valid.");
                    account.Secret = challenge.Setup;
                    account.Recovery = Enumerable.Range(0, 10).Select(_ => string.Join("-", Base32(RandomNumberGenerator.GetBytes(8)).Chunk(4).Take(3).Select(c => new string(c)))).ToHashSet();
                    Challenges.Remove(Str(data, "challenge"));
                    return SignedIn(account, key, account.Recovery.ToArray());
                }
                if (!Totp(account.Secret!, code, account) && !account.Recovery.Remove(code))
                    throw Wrong(data, challenge, "The authenticator or recovery code is not valid.");
                Challenges.Remove(Str(data, "challenge"));
                return SignedIn(account, key, null);
            }
        }
        if (authorization is null || !authorization.StartsWith("Bearer ") ||
            !Sessions.TryGetValue(authorization.Substring(7), out var session) || session.Key != key)
            throw new Refusal(401, "Your sign-in has ended. Sign in again.");
        var me = session.Account;
        Refresh(me);
        switch (path)
        {
            case "auth/logout":
                Sessions.Remove(authorization.Substring(7));
                return new { };
            case "licence":
                return new
                {
                    subject = me.Id, state = new
                    {
                        plan = me.Plan, overLimit = OverLimit(me, 0), pcLimit = Limit(me), activePcs = Mine(me).Count(),
                        tier = me.Tier, trialEndsAt = me.TrialEndsAt, paidUntil = me.PaidUntil
                    }
                };
            case "computers":
                return new { subject = me.Id, items = Mine(me).Select(Item).ToArray() };
            case "billing/checkout":
                if (!Prices.ContainsKey(Str(data, "tier"))) throw new Refusal(400, "Choose a plan.");
                return new { url = "https://checkout.stripe.com/c/pay/cs_test_" + Hex(12) };
            case "billing/portal":
                return new { url = "https://billing.stripe.com/p/session/test_" + Hex(12) };
            case "billing/change-preview":
            {
                string tier = Str(data, "tier");
                if (me.Plan != "subscribed") throw new Refusal(409, "Subscribe first. A plan change applies to an active subscription.");
                if (!Prices.TryGetValue(tier, out int annual) || tier == me.Tier) throw new Refusal(409, "Choose a plan other than your current plan.");
                bool upgrade = annual > Prices[me.Tier];
                long due = upgrade ? (annual - Prices[me.Tier]) * Math.Max(0, me.PaidUntil - Now) / (365L * 86_400_000) : 0;
                string id = Guid.NewGuid().ToString();
                Quotes[id] = new Quote(me.Id, tier, upgrade ? "upgrade" : "downgrade", Now + 300_000);
                return new
                {
                    quoteId = id, currentPlan = me.Tier, targetPlan = tier, kind = Quotes[id].Kind, amountDue = Math.Min(due, annual),
                    annualAmount = annual, currency = "usd", effectiveAt = upgrade ? Now : me.PaidUntil, expiresAt = Quotes[id].Expires
                };
            }
            case "billing/change":
            {
                if (!Quotes.Remove(Str(data, "quoteId"), out var quote) || quote.Account != me.Id || quote.Expires < Now ||
                    !data.TryGetProperty("confirm", out var confirm) || confirm.ValueKind != JsonValueKind.True)
                    throw new Refusal(409, "This quote expired. Choose Change plan again.");
                if (quote.Kind == "upgrade")
                    return new { url = "https://invoice.stripe.com/i/acct_test/in_" + Hex(12), message = "Complete the payment in your browser. Your plan changes once the payment is confirmed." };
                me.Scheduled = quote.Tier;
                return new { message = $"Your plan changes to {quote.Tier} at renewal." };
            }
            case "billing/cancel-scheduled-change":
                if (me.Scheduled is null) throw new Refusal(409, "There is no scheduled plan change.");
                me.Scheduled = null;
                return new { message = "Scheduled change removed. Your current plan keeps renewing." };
            case "computers/revoke":
                if (Grants.RemoveAll(g => g.Account == me.Id && g.Id == Str(data, "grantId")) == 0) throw new Refusal(404, "This computer is not in your account.");
                return new { };
            case "computers/claim":
            {
                RequirePlan(me, 1);
                var server = Servers.Values.FirstOrDefault(s => s.ShareCode.Length > 0 && s.ShareCode == Str(data, "code").ToUpperInvariant())
                    ?? throw new Refusal(404, "This share code is not valid or has expired.");
                if (Mine(me).Any(g => g.ServerId == server.Id)) throw new Refusal(409, "This computer is already in your account.");
                var claim = new Claim { Account = me.Id, ServerId = server.Id, Name = Str(data, "name") is { Length: > 0 } name ? name : server.Name };
                Claims[claim.Id] = claim;
                Console.WriteLine($"claim {claim.Id} from {me.Email} for {server.Name}: approve with POST /admin/approve {{\"id\":\"{claim.Id}\"}}");
                return new { requestId = claim.Id, status = claim.Status };
            }
            case "computers/claim-status":
            case "computers/claim-cancel":
            {
                if (!Claims.TryGetValue(Str(data, "requestId"), out var claim) || claim.Account != me.Id) throw new Refusal(404, "This request does not exist.");
                if (path.EndsWith("cancel") && claim.Status == "pending") claim.Status = "cancelled";
                return new { requestId = claim.Id, status = claim.Status };
            }
            case "computers/direct":
            {
                string fingerprint = Str(data, "fingerprint").ToUpperInvariant();
                if (fingerprint.Length != 64 || !fingerprint.All(Uri.IsHexDigit)) throw new Refusal(400, "Save the computer's certificate fingerprint first.");
                var grant = Mine(me).FirstOrDefault(g => g.Kind == "direct" && g.Fingerprint == fingerprint);
                if (grant is null)
                {
                    RequirePlan(me, 1);
                    Grants.Add(grant = new Grant { Account = me.Id, ServerId = Guid.NewGuid().ToString(), Kind = "direct", Fingerprint = fingerprint });
                }
                else RequirePlan(me, 0);
                grant.Name = Str(data, "name");
                grant.Host = Str(data, "host");
                grant.Port = data.TryGetProperty("port", out var port) && port.TryGetInt32(out int number) ? number : 0;
                return Item(grant);
            }
            case "sessions/direct":
            {
                RequirePlan(me, 0);
                string mode = Mode(data);
                var grant = Mine(me).FirstOrDefault(g => g.Kind == "direct" && g.ServerId == Str(data, "serverId") && g.Id == Str(data, "grantId") &&
                    g.Fingerprint.Equals(Str(data, "fingerprint"), StringComparison.OrdinalIgnoreCase))
                    ?? throw new Refusal(404, "Register this computer with your account first.");
                return new { permit = Permit(grant.Fingerprint, mode, key, grant.Id, grant.ServerId), fingerprint = grant.Fingerprint };
            }
            case "sessions/open":
            {
                string mode = Mode(data), serverId = Str(data, "serverId");
                // A visit waiting for its desktop takes the session; otherwise the account's own grant, then an active visit.
                var visit = Visits.Values.Where(v => v.Account == me.Id && v.ServerId == serverId && v.State is "approved" or "paused" or "active").MinBy(v => v.State == "active");
                var grant = visit?.State == "active" || visit is null ? Mine(me).FirstOrDefault(g => g.Kind == "cloud" && g.ServerId == serverId) : null;
                if (grant is not null) visit = null;
                if (grant is not null) RequirePlan(me, 0);
                else if (visit is null || mode != "control") throw new Refusal(403, "This computer is not in your account.");
                if (!Servers.TryGetValue(serverId, out var server) || server.Control is null) throw new Refusal(409, "The computer is offline.");
                string ticket = Token(), sessionId = Hex(8);
                Tickets[ticket] = new Ticket(sessionId, serverId, visit, DateTime.UtcNow.AddMinutes(1));
                return new
                {
                    sessionId, permit = Permit(server.Fingerprint, mode, key, grant?.Id ?? visit!.Id, serverId), fingerprint = server.Fingerprint,
                    relayHost = "127.0.0.1", relayPort, ticket
                };
            }
            case "sessions/release":
                foreach (var unused in Tickets.Where(t => t.Value.SessionId == Str(data, "sessionId")).ToArray()) Tickets.Remove(unused.Key);
                return new { };
            case "quick-support/claim":
            {
                var server = Servers.Values.FirstOrDefault(s => s.SupportCode.Length > 0 && s.SupportCode == Str(data, "code").ToUpperInvariant())
                    ?? throw new Refusal(404, "This support code is not valid or has expired.");
                server.SupportCode = "";
                var visit = new Visit { Account = me.Id, ServerId = server.Id };
                Visits[visit.Id] = visit;
                Console.WriteLine($"visit {visit.Id} from {me.Email} for {server.Name}: approve with POST /admin/approve {{\"id\":\"{visit.Id}\"}}");
                return VisitAnswer(visit);
            }
            case "quick-support/status":
            case "quick-support/end":
            {
                if (!Visits.TryGetValue(Str(data, "visit"), out var visit) || visit.Account != me.Id) throw new Refusal(404, "This visit does not exist.");
                if (path.EndsWith("end") && visit.State != "finished")
                {
                    Pause(visit);
                    visit.State = "finished";
                    visit.Receipt = new Uri("https://invoice.stripe.com/i/acct_test/visit_" + visit.Id);
                    visit.Link?.Cancel();
                    Console.WriteLine($"visit {visit.Id} finished: {Charge(visit).Total}");
                }
                return VisitAnswer(visit);
            }
        }
        throw new Refusal(404, "Unknown request.");
    }

    static Challenge Pending(JsonElement data, string key, bool mfa)
    {
        if (!Challenges.TryGetValue(Str(data, "challenge"), out var challenge) || challenge.Key != key ||
            challenge.Expires < DateTime.UtcNow || (challenge.Account is not null) != mfa)
            throw new Refusal(401, "The code is wrong or has expired. Start again with your email.");
        return challenge;
    }

    static Refusal Wrong(JsonElement data, Challenge challenge, string message)
    {
        if (++challenge.Tries >= 5) Challenges.Remove(Str(data, "challenge"));
        return new Refusal(401, message);
    }

    static object SignedIn(Account account, string key, string[]? recoveryCodes)
    {
        string session = Token();
        Sessions[session] = (account, key);
        return new { session, subject = account.Id, recoveryCodes };
    }

    static bool Totp(byte[] secret, string code, Account account)
    {
        long step = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30;
        for (long at = step - 1; at <= step + 1; at++)
        {
            byte[] counter = BitConverter.GetBytes(at);
            if (BitConverter.IsLittleEndian) Array.Reverse(counter);
            byte[] hash = HMACSHA1.HashData(secret, counter);
            int offset = hash[^1] & 15;
            int value = (hash[offset] & 0x7f) << 24 | hash[offset + 1] << 16 | hash[offset + 2] << 8 | hash[offset + 3];
            if (at > account.LastStep && (value % 1_000_000).ToString("D6") == code)
            {
                account.LastStep = at;
                return true;
            }
        }
        return false;
    }

    static string Base32(byte[] data)
    {
        const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        var text = new StringBuilder();
        int buffer = 0, bits = 0;
        foreach (byte b in data)
        {
            buffer = buffer << 8 | b;
            for (bits += 8; bits >= 5; bits -= 5) text.Append(alphabet[buffer >> bits - 5 & 31]);
        }
        if (bits > 0) text.Append(alphabet[buffer << 5 - bits & 31]);
        return text.ToString();
    }

    static void Refresh(Account account)
    {
        if (account.Plan == "trial" && account.TrialEndsAt < Now || account.Plan == "subscribed" && account.PaidUntil < Now) account.Plan = "expired";
    }

    static IEnumerable<Grant> Mine(Account account) => Grants.Where(g => g.Account == account.Id);
    static int Limit(Account account) => account.Plan == "subscribed" ? account.Tier switch { "pcs5" => 5, "pcs10" => 10, "pcs20" => 20, _ => 0 } : 3;
    static bool OverLimit(Account account, int adding) => Limit(account) > 0 && Mine(account).Count() + adding > Limit(account);

    static void RequirePlan(Account account, int adding)
    {
        if (account.Plan is not ("trial" or "subscribed")) throw new Refusal(403, "An active trial or subscription is required. Choose a plan on the Plans tab.");
        if (OverLimit(account, adding)) throw new Refusal(403, $"Your plan allows {Limit(account)} computers. Revoke one or choose a larger plan.");
    }

    static string Mode(JsonElement data) => Modes.Contains(Str(data, "mode")) ? Str(data, "mode") : throw new Refusal(400, "Unknown connection mode.");

    static object Item(Grant grant)
    {
        Servers.TryGetValue(grant.ServerId, out var server);
        return new
        {
            serverId = grant.ServerId, grantId = grant.Id, fingerprint = grant.Kind == "cloud" ? server?.Fingerprint ?? "" : grant.Fingerprint,
            kind = grant.Kind, name = grant.Name, host = grant.Kind == "cloud" ? "" : grant.Host, port = grant.Port,
            online = grant.Kind == "cloud" && server?.Control is not null, pairedAt = grant.PairedAt
        };
    }

    static string Permit(string fingerprint, string mode, string viewerKey, string grant, string server)
    {
        string claims = Base64Url(JsonSerializer.SerializeToUtf8Bytes(new
        {
            fingerprint = fingerprint.ToLowerInvariant(), mode, viewerKey, grant, server, expires = DateTimeOffset.UtcNow.AddMinutes(5).ToUnixTimeSeconds()
        }));
        return claims + "." + Base64Url(PermitKey.SignData(Encoding.ASCII.GetBytes(claims), HashAlgorithmName.SHA256));
    }

    static (string Duration, string Total) Charge(Visit visit)
    {
        var used = visit.Used + (visit.Since is { } since ? DateTime.UtcNow - since : TimeSpan.Zero);
        int minutes = used > TimeSpan.Zero ? Math.Max(1, (int)Math.Ceiling(used.TotalMinutes)) : 0;
        return ($"{(int)used.TotalMinutes}:{used.Seconds:00}", "฿" + (minutes * 65).ToString("N2", System.Globalization.CultureInfo.InvariantCulture));
    }

    static object VisitAnswer(Visit visit)
    {
        var server = Servers[visit.ServerId];
        var (duration, total) = Charge(visit);
        return new
        {
            id = visit.Id, name = server.Name, serverId = server.Id, fingerprint = server.Fingerprint, state = visit.State,
            finished = visit.State == "finished", duration, total, receipt = visit.Receipt
        };
    }

    static void Pause(Visit visit)
    {
        if (visit.Since is { } since) visit.Used += DateTime.UtcNow - since;
        visit.Since = null;
        if (visit.State == "active") visit.State = "paused";
    }

    static object Admin(string path, JsonElement data)
    {
        if (path == "admin/approve")
        {
            string id = Str(data, "id");
            if (Claims.TryGetValue(id, out var claim) && claim.Status == "pending")
            {
                var server = Servers[claim.ServerId];
                var account = Accounts.Values.First(a => a.Id == claim.Account);
                if (OverLimit(account, 1)) claim.Status = "refused";
                else
                {
                    claim.Status = "approved";
                    Grants.Add(new Grant { Account = claim.Account, ServerId = server.Id, Kind = "cloud", Name = claim.Name });
                    server.ShareCode = Hex(5);
                    Console.WriteLine($"share code for {server.Name}: {server.ShareCode[..5]}-{server.ShareCode[5..]}");
                }
                return new { status = claim.Status };
            }
            if (Visits.TryGetValue(id, out var visit) && visit.State == "requested")
            {
                visit.State = "approved";
                return new { status = visit.State };
            }
            throw new Refusal(404, "Nothing is waiting for approval under this id.");
        }
        string email = Str(data, "email").Trim().ToLowerInvariant();
        if (!email.Contains('@')) throw new Refusal(400, "Name the account's email.");
        if (!Accounts.TryGetValue(email, out var me)) Accounts[email] = me = new Account { Email = email };
        if (path == "admin/mfa")
        {
            me.MfaRequired = true;
            return new { email };
        }
        if (path != "admin/plan") throw new Refusal(404, "Unknown request.");
        string plan = Str(data, "plan"), tier = Str(data, "tier");
        if (plan == "subscribed" && !Prices.ContainsKey(tier) || plan is not ("trial" or "subscribed" or "inactive"))
            throw new Refusal(400, "Name plan trial, subscribed (with a tier) or inactive.");
        me.Plan = plan;
        me.Tier = plan == "subscribed" ? tier : "";
        me.TrialEndsAt = plan == "trial" ? Now + 30L * 86_400_000 : 0;
        me.PaidUntil = plan == "subscribed" ? Now + 365L * 86_400_000 : 0;
        me.Scheduled = null;
        Console.WriteLine($"plan for {email}: {plan} {me.Tier}");
        return new { email, plan, tier = me.Tier };
    }

    static object Register(JsonElement data)
    {
        string fingerprint = Str(data, "fingerprint").ToUpperInvariant().Replace(":", "");
        if (fingerprint.Length != 64 || !fingerprint.All(Uri.IsHexDigit)) throw new Refusal(400, "Send the Server's certificate fingerprint.");
        var server = Servers.Values.FirstOrDefault(s => s.Token == Str(data, "token"));
        if (server is null) Servers[(server = new Server { Id = Guid.NewGuid().ToString(), Token = Token() }).Id] = server;
        server.Name = Str(data, "name") is { Length: > 0 } name ? name : "ZALDEREN Server";
        server.Fingerprint = fingerprint;
        server.ShareCode = Hex(5);
        server.SupportCode = Hex(6);
        Console.WriteLine($"server {server.Name} registered as {server.Id}");
        return new
        {
            serverId = server.Id, token = server.Token, shareCode = server.ShareCode, supportCode = server.SupportCode,
            relayHost = "127.0.0.1", relayPort, permitKey = Convert.ToBase64String(PermitKey.ExportSubjectPublicKeyInfo())
        };
    }

    static async Task RelayAsync(TcpClient client)
    {
        var stream = client.GetStream();
        try
        {
            string[] hello = (await ReadLineAsync(stream)).Split(' ');
            if (hello is ["SERVER", var id, var token])
            {
                Server? server;
                lock (Gate)
                    if (Servers.TryGetValue(id, out server) && server.Token == token) { server.Control?.Dispose(); server.Control = stream; }
                    else server = null;
                await Say(stream, server is null ? "ERR Register first." : "OK");
                if (server is null) return;
                try { while (await stream.ReadAsync(new byte[64]) > 0) { } }
                finally { lock (Gate) if (server.Control == stream) server.Control = null; }
            }
            else if (hello is ["ACCEPT", var ticket, var serverToken])
            {
                TaskCompletionSource<Stream>? join = null;
                lock (Gate)
                    if (Servers.Values.Any(s => s.Token == serverToken)) Joins.Remove(ticket, out join);
                if (join is null || !join.TrySetResult(stream)) await Say(stream, "ERR This session was not requested.");
                else return;
            }
            else if (hello is ["VIEWER", var viewerTicket])
            {
                await JoinAsync(stream, viewerTicket);
            }
        }
        catch (Exception error) when (error is IOException or SocketException or ObjectDisposedException) { }
        stream.Dispose();
        client.Dispose();
    }

    static async Task JoinAsync(Stream viewer, string ticketId)
    {
        Ticket? ticket;
        Stream? control = null;
        var join = new TaskCompletionSource<Stream>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (Gate)
        {
            if (Tickets.Remove(ticketId, out ticket) && ticket.Expires > DateTime.UtcNow && Servers[ticket.ServerId].Control is { } open)
            {
                control = open;
                Joins[ticketId] = join;
            }
        }
        if (ticket is null || control is null) { await Say(viewer, "ERR The computer is offline or the session expired."); return; }
        lock (control) control.Write(Encoding.ASCII.GetBytes($"SESSION {ticketId}\n"));
        if (await Task.WhenAny(join.Task, Task.Delay(15000)) != join.Task)
        {
            lock (Gate) Joins.Remove(ticketId);
            await Say(viewer, "ERR The computer did not answer.");
            return;
        }
        using var server = join.Task.Result;
        var link = new CancellationTokenSource();
        lock (Gate)
            if (ticket.Visit is { } visit)
            {
                if (visit.State == "finished") link.Cancel();
                visit.Link?.Cancel();
                visit.Link = link;
                visit.State = "active";
                visit.Since = DateTime.UtcNow;
            }
        await Say(server, "OK");
        await Say(viewer, "OK");
        try { await Task.WhenAny(server.CopyToAsync(viewer, link.Token), viewer.CopyToAsync(server, link.Token), Task.Delay(-1, link.Token)); }
        finally
        {
            lock (Gate) if (ticket.Visit is { } visit && visit.Link == link) Pause(visit);
        }
    }

    static async Task Say(Stream stream, string line) => await stream.WriteAsync(Encoding.ASCII.GetBytes(line + "\n"));

    internal static async Task<string> ReadLineAsync(Stream stream)
    {
        var line = new StringBuilder();
        var one = new byte[1];
        while (line.Length < 512)
        {
            if (await stream.ReadAsync(one) == 0) throw new IOException("closed");
            if (one[0] == '\n') return line.ToString().TrimEnd('\r');
            line.Append((char)one[0]);
        }
        throw new IOException("line too long");
    }
}
