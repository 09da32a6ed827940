using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using VelteTix.Shared.Cloud;
using VelteTix.Shared.Protocol;

namespace VelteTix.Viewer;

/// <summary>
/// Client of the ZALDEREN cloud service (sign-in, plans and billing, managed computers, pairing, session permits,
/// relay, Quick Support). Every request is signed with the Viewer's own key; a session is bound to that key.
/// Failures reach callers as IOException (service unreachable or failing), UnauthorizedAccessException (sign-in or
/// plan refused), InvalidOperationException (request refused, with the service's message), InvalidDataException
/// (unreadable answer) or OperationCanceledException.
/// </summary>
sealed class CloudApi : IDisposable
{
    /// <summary>
    /// Web defaults mean camelCase names on write and case-insensitive names on read.
    /// CloudAccountStore uses the same options, so the saved account file follows the same naming.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    readonly CloudIdentity identity;
    /// <summary>
    /// When this 30-second limit expires, HttpClient throws OperationCanceledException while the
    /// caller's token is still not cancelled. SendAsync turns that case into IOException.
    /// </summary>
    readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(30) };
    public string Session { get; set; }

    public CloudApi(CloudIdentity identity, string session)
    {
        this.identity = identity;
        // A null session is stored as "", so SendAsync only has to test the length. An empty
        // session sends no Authorization header, which is the case for the sign-in steps.
        Session = session ?? "";
    }

    /// <summary>
    /// A null body makes SendAsync use GET and sign an empty byte array.
    /// </summary>
    public Task<CloudLicence> LicenceAsync(CancellationToken ct = default) => SendAsync<CloudLicence>("licence", null, ct);

    public Task<CloudComputerList> ListComputersAsync(CancellationToken ct = default) => SendAsync<CloudComputerList>("computers", null, ct);

    public Task<CloudActivation> RequestActivationAsync(string email, CancellationToken ct = default)
        => SendAsync<CloudActivation>("auth/activate", new { email }, ct);

    public Task<CloudActivationResult> VerifyActivationAsync(string challenge, string code, CancellationToken ct = default)
        => SignInAsync("auth/verify", challenge, code, ct);

    public Task<CloudActivationResult> VerifyMfaAsync(string challenge, string code, CancellationToken ct = default)
        => SignInAsync("auth/mfa", challenge, code, ct);

    Task<CloudActivationResult> SignInAsync(string path, string challenge, string code, CancellationToken ct)
        => SendAsync<CloudActivationResult>(path, new { challenge, code }, ct);

    public Task<CloudClaim> ClaimAsync(string code, string name, CancellationToken ct = default)
        => SendAsync<CloudClaim>("computers/claim", new { code, name }, ct);

    public Task<CloudClaim> ClaimStatusAsync(string requestId, CancellationToken ct = default)
        => SendAsync<CloudClaim>("computers/claim-status", new { requestId }, ct);

    public Task<CloudComputer> RegisterDirectAsync(Computer computer, CancellationToken ct = default)
        => SendAsync<CloudComputer>("computers/direct", new
        {
            name = computer.Name, host = computer.Host, port = computer.Port, fingerprint = computer.Fingerprint,
            serverId = computer.CloudServerId, grantId = computer.CloudGrantId
        }, ct);

    public Task<CloudSession> DirectSessionAsync(Computer computer, string mode, CancellationToken ct = default)
        => SendAsync<CloudSession>("sessions/direct", new
        {
            serverId = computer.CloudServerId, grantId = computer.CloudGrantId, fingerprint = computer.Fingerprint, mode
        }, ct);

    /// <summary>
    /// Only this method sets Owner. A CloudSession from DirectSessionAsync has no Owner, so
    /// OpenRelayAsync refuses it and DisposeAsync releases nothing.
    /// </summary>
    public async Task<CloudSession> OpenSessionAsync(string serverId, string mode, CancellationToken ct = default)
    {
        var session = await SendAsync<CloudSession>("sessions/open", new { serverId, mode }, ct);
        session.Owner = this;
        return session;
    }

    /// <summary>
    /// A null body is replaced by an empty object, so this path always POSTs, with at least "{}" as
    /// the body.
    /// </summary>
    public Task<T> PostAsync<T>(string path, object body, CancellationToken ct = default) => SendAsync<T>(path, body ?? new { }, ct);

    internal Uri Service => CloudEndpoint.Service;

    async Task<T> SendAsync<T>(string path, object? body, CancellationToken ct)
    {
        // The body is serialized once so that the bytes sent are the same bytes hashed into the
        // signature. For GET the hash covers an empty array.
        byte[] content = body is null ? [] : JsonSerializer.SerializeToUtf8Bytes(body, Json);
        using var request = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post, new Uri(Service, path));
        if (body is not null)
        {
            request.Content = new ByteArrayContent(content);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        }
        if (Session.Length > 0) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Session);
        // Sign must run after the method, URI and content are final, because it signs the method,
        // path and query, time and body hash. The bearer header is not part of the signed text.
        identity.Sign(request, content);
        HttpResponseMessage response;
        // The filter separates the two cases: a cancelled caller token propagates as
        // OperationCanceledException, while the client timeout becomes IOException.
        try { response = await http.SendAsync(request, ct).ConfigureAwait(false); }
        catch (HttpRequestException error)
        { throw new IOException("The ZALDEREN cloud service is not reachable. Check the Internet connection and try again.", error); }
        catch (OperationCanceledException error) when (!ct.IsCancellationRequested)
        { throw new IOException("The ZALDEREN cloud service did not answer in time.", error); }
        using (response)
        {
            // The body is read before the status check so that an error answer can supply its own
            // message. This read does not take ct, so cancellation is checked right after it.
            string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            int status = (int)response.StatusCode;
            if (status is < 200 or > 299)
            {
                string message = ErrorMessage(text) ?? $"The ZALDEREN cloud service refused the request ({status}).";
                // 401 and 403 map to UnauthorizedAccessException. Other 4xx codes except 408 and
                // 429 map to InvalidOperationException. Everything else maps to IOException,
                // including 408, 429 and 5xx. Example: 404 gives InvalidOperationException and 503
                // gives IOException.
                throw status switch
                {
                    401 or 403 => new UnauthorizedAccessException(message),
                    >= 400 and < 500 and not 408 and not 429 => new InvalidOperationException(message),
                    _ => new IOException(message)
                };
            }
            try { return JsonSerializer.Deserialize<T>(text, Json)!; }
            catch (JsonException error) { throw new InvalidDataException("The ZALDEREN cloud service returned an unreadable answer.", error); }
        }
    }

    /// <summary>
    /// Only a top-level object with a string "error" of 1 to 499 characters counts. Anything else
    /// returns null and the generic message with the status is used: an empty body, HTML, a longer
    /// text or a non-string value.
    /// </summary>
    static string? ErrorMessage(string text)
    {
        try
        {
            using var document = JsonDocument.Parse(text);
            return document.RootElement.ValueKind == JsonValueKind.Object &&
                   document.RootElement.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.String &&
                   error.GetString() is { Length: > 0 and < 500 } message ? message : null;
        }
        catch (JsonException) { return null; }
    }

    public void Dispose() => http.Dispose();
}

sealed record CloudActivation(string Challenge);

/// <summary>
/// CloudMfaForm reads this: with MfaSetupRequired it checks and shows Secret and OtpauthUri, and in
/// both modes it sends MfaChallenge back with the code. String members default to "", so absent
/// fields are never null.
/// </summary>
sealed class CloudActivationResult
{
    public bool MfaRequired { get; init; }
    public bool MfaSetupRequired { get; init; }
    public string? MfaChallenge { get; init; }
    public string Secret { get; init; } = "";
    public string OtpauthUri { get; init; } = "";
    public string[]? RecoveryCodes { get; init; }
    public string Session { get; init; } = "";
    public string Subject { get; init; } = "";
}

sealed class CloudLicenceState
{
    public string Plan { get; init; } = "";
    public bool OverLimit { get; init; }
    public int PcLimit { get; init; }
    public int ActivePcs { get; init; }
    public string Tier { get; init; } = "";
    public long TrialEndsAt { get; init; }
    public long PaidUntil { get; init; }
}

sealed record CloudLicence(CloudLicenceState State, string Subject);

sealed record CloudComputerList(CloudComputer[] Items, string Subject);

sealed class CloudComputer
{
    public string ServerId { get; init; } = "";
    public string GrantId { get; init; } = "";
    public string Fingerprint { get; init; } = "";
    public string Kind { get; init; } = "";
    public string Name { get; init; } = "";
    public string Host { get; init; } = "";
    public int Port { get; init; }
    public bool Online { get; init; }
    public long PairedAt { get; init; }
}

sealed class CloudClaim
{
    public string RequestId { get; init; } = "";
    public string Status { get; init; } = "";
}

sealed class SupportVisit
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string ServerId { get; init; } = "";
    public string Fingerprint { get; init; } = "";
    public string State { get; init; } = "";
    public bool Finished { get; init; }
    public string Duration { get; init; } = "";
    public string Total { get; init; } = "";
    public Uri Receipt { get; init; } = null!;
}

/// <summary>
/// A session the cloud allows: the permit the Server checks, the Server's fingerprint and, for a session through
/// the cloud, a single-use relay ticket. Disposing it releases a ticket that was never used.
/// </summary>
sealed class CloudSession : IAsyncDisposable
{
    public string SessionId { get; init; } = "";
    public string Permit { get; init; } = "";
    public string Fingerprint { get; init; } = "";
    public string RelayHost { get; init; } = "";
    public int RelayPort { get; init; }
    public string Ticket { get; init; } = "";
    internal CloudApi? Owner { get; set; }
    /// <summary>
    /// Both OpenRelayAsync and DisposeAsync set this flag. Once the relay is joined the ticket is
    /// never released, and once it is released the relay cannot be joined.
    /// </summary>
    bool used;

    /// <summary>Joins the relay: TLS to the relay host (plain TCP when the service itself is reached over http).</summary>
    internal async Task<Stream> OpenRelayAsync()
    {
        if (Owner is null || used) throw new InvalidOperationException("This cloud session was already used.");
        // The flag is set before connecting, so a failed attempt also consumes the ticket and
        // disposal will not release it.
        used = true;
        // Plain TCP is used only when the service URI itself uses http. Any other scheme gets TLS.
        bool plain = Owner.Service.Scheme == Uri.UriSchemeHttp;
        var tcp = new TcpClient();
        Stream? stream = null;
        try
        {
            var connect = tcp.ConnectAsync(RelayHost, RelayPort);
            // The connect attempt gets 15 seconds. It is not cancelled, but the catch below closes
            // the TcpClient, which ends it.
            if (await Task.WhenAny(connect, Task.Delay(15000)) != connect) throw new IOException("The cloud relay is not reachable.");
            // Awaiting again surfaces a SocketException from the connect itself.
            await connect;
            stream = tcp.GetStream();
            if (!plain)
            {
                // With leaveInnerStreamOpen false, disposing the TLS stream also disposes the
                // network stream.
                var tls = new SslStream(stream, false);
                stream = tls;
                // The relay certificate is checked against RelayHost with default validation.
                await tls.AuthenticateAsClientAsync(RelayHost);
            }
            // The hello is one ASCII line: "VIEWER ", the ticket, then a newline.
            byte[] hello = Encoding.ASCII.GetBytes("VIEWER " + Ticket + "\n");
            await stream.WriteAsync(hello, 0, hello.Length);
            var read = Wire.ReadLineAsync(stream, "The cloud relay");
            // The 30 seconds cover the wait for the remote computer to answer through the relay,
            // not only the relay itself.
            if (await Task.WhenAny(read, Task.Delay(30000)) != read) throw new IOException("The computer did not answer through the cloud relay.");
            string answer = await read;
            // "ERR text" passes on just the text. For example, "ERR busy" becomes
            // IOException("busy"), and any other answer gets the generic refusal.
            if (answer != "OK")
                throw new IOException(answer.StartsWith("ERR ") ? answer.Substring(4) : "The cloud relay refused the session.");
            return stream;
        }
        catch (SocketException error)
        {
            // Only SocketException is wrapped. Every other failure, including the timeouts above,
            // is rethrown after the same cleanup.
            stream?.Dispose(); tcp.Close();
            throw new IOException("The cloud relay is not reachable.", error);
        }
        catch
        {
            stream?.Dispose(); tcp.Close();
            throw;
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Nothing is released when the ticket was used, the session has no Owner, or the service
        // gave no session id.
        if (used || Owner is null || SessionId.Length == 0) return;
        used = true;
        try
        {
            // Five seconds at most, so disposal does not hang on a slow service.
            using var limit = new CancellationTokenSource(5000);
            // Any JSON answer is accepted. The listed failure kinds are ignored; anything else
            // still propagates.
            await Owner.PostAsync<JsonElement>("sessions/release", new { sessionId = SessionId }, limit.Token);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException or InvalidDataException or OperationCanceledException) { }
    }
}
