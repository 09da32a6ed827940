using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using VelteTix.Shared.Net;
using VelteTix.Shared.Protocol;

namespace VelteTix.Viewer;

/// <summary>Intel AMT WS-Management (SOAP over HTTPS) with digest authentication, TLS pinned to the firmware certificate.</summary>
sealed class AmtManagement(string host, int port, string fingerprint, string user, string password) : IDisposable
{
    private const string Cim = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/", Amt = "http://intel.com/wbem/wscim/1/amt-schema/1/";
    private const string Transfer = "http://schemas.xmlsoap.org/ws/2004/09/transfer/", Enumeration = "http://schemas.xmlsoap.org/ws/2004/09/enumeration";
    private const string Addressing = "http://schemas.xmlsoap.org/ws/2004/08/addressing", Wsman = "http://schemas.dmtf.org/wbem/wsman/1/wsman.xsd";
    private const string BootConfiguration = "Intel(r) AMT: Boot Configuration 0";
    private Stream? stream;
    private string? challenge;
    /// <summary>
    /// Authorization headers sent under the current challenge. It restarts at zero for each new
    /// challenge.
    /// </summary>
    private int nonceCount;

    public Task PowerAsync(int state) => InvokeAsync("CIM_PowerManagementService", "RequestPowerStateChange",
        Selectors(("CreationClassName", "CIM_PowerManagementService"), ("Name", "Intel(r) AMT Power Management Service"), ("SystemCreationClassName", "CIM_ComputerSystem"), ("SystemName", "Intel(r) AMT")),
        $"<p:PowerState>{state}</p:PowerState><p:ManagedElement>{Reference("CIM_ComputerSystem", ("CreationClassName", "CIM_ComputerSystem"), ("Name", "ManagedSystem"))}</p:ManagedElement>");

    public Task BootBiosAsync() => BootAsync(("BIOSSetup", "true"), ("UseIDER", "false"));

    public Task BootImageAsync(bool floppy) => BootAsync(("BIOSSetup", "false"), ("UseIDER", "true"), ("IDERBootDevice", floppy ? "0" : "1"));

    public async Task<string> InformationAsync()
    {
        var text = new StringBuilder();
        foreach (var resource in new[] { Cim + "CIM_ComputerSystemPackage", Cim + "CIM_Chassis", Amt + "AMT_GeneralSettings", Cim + "CIM_AssociatedPowerManagementService" })
        {
            var started = await SendAsync(Enumeration + "/Enumerate", resource, "", $"<n:Enumerate xmlns:n=\"{Enumeration}\"/>");
            // First throws if the firmware returns no enumeration context.
            string context = started.Descendants().First(e => e.Name.LocalName == "EnumerationContext").Value;
            // Only one Pull is made per resource, so at most 32 items are listed.
            var pulled = await SendAsync(Enumeration + "/Pull", resource, "",
                $"<n:Pull xmlns:n=\"{Enumeration}\"><n:EnumerationContext>{context}</n:EnumerationContext><n:MaxElements>32</n:MaxElements></n:Pull>");
            foreach (var item in pulled.Descendants().Where(e => e.Name.LocalName == "Items").Elements())
            {
                text.AppendLine(item.Name.LocalName);
                // Only leaf fields with text are listed; nested structures are skipped.
                foreach (var field in item.Elements().Where(e => !e.HasElements && e.Value.Length > 0))
                    text.Append("    ").Append(field.Name.LocalName).Append(": ").AppendLine(field.Value);
            }
        }
        return text.ToString().TrimEnd();
    }

    public void Dispose() => stream?.Dispose();

    private async Task BootAsync(params (string Name, string Value)[] changes)
    {
        string resource = Amt + "AMT_BootSettingData";
        // The current settings are fetched and edited in place, so the Put sends every other field
        // back unchanged. Fields the firmware omitted are added in the settings' namespace.
        var settings = (await SendAsync(Transfer + "Get", resource, "", "")).Elements().First();
        foreach (var (name, value) in changes)
        {
            if (settings.Elements().FirstOrDefault(e => e.Name.LocalName == name) is { } field) field.Value = value;
            else settings.Add(new XElement(settings.Name.Namespace + name, value));
        }
        await SendAsync(Transfer + "Put", resource, "", settings.ToString(SaveOptions.DisableFormatting));
        // Each step throws on refusal, so the role is set and the boot order changed only after
        // the Put succeeded.
        await InvokeAsync("CIM_BootService", "SetBootConfigRole", Selectors(("Name", "Intel(r) AMT Boot Service")),
            $"<p:BootConfigSetting>{Reference("CIM_BootConfigSetting", ("InstanceID", BootConfiguration))}</p:BootConfigSetting><p:Role>1</p:Role>");
        await InvokeAsync("CIM_BootConfigSetting", "ChangeBootOrder", Selectors(("InstanceID", BootConfiguration)), "");
    }

    private async Task InvokeAsync(string type, string method, string selectors, string input)
    {
        var body = await SendAsync(Cim + type + "/" + method, Cim + type, selectors, $"<p:{method}_INPUT xmlns:p=\"{Cim + type}\">{input}</p:{method}_INPUT>");
        // A missing ReturnValue counts as a refusal with an empty value.
        string result = body.Descendants().FirstOrDefault(e => e.Name.LocalName == "ReturnValue")?.Value ?? "";
        if (result != "0") throw new InvalidOperationException($"The firmware refused {method} (return value {result}).");
    }

    private static string Selectors(params (string Name, string Value)[] selectors) =>
        "<w:SelectorSet>" + string.Concat(selectors.Select(s => $"<w:Selector Name=\"{s.Name}\">{Escape(s.Value)}</w:Selector>")) + "</w:SelectorSet>";

    private static string Reference(string type, params (string, string)[] selectors) =>
        $"<a:Address>{Addressing}/role/anonymous</a:Address><a:ReferenceParameters><w:ResourceURI>{Cim + type}</w:ResourceURI>{Selectors(selectors)}</a:ReferenceParameters>";

    private static string Escape(string text) => System.Security.SecurityElement.Escape(text);

    private async Task<XElement> SendAsync(string action, string resource, string selectors, string body)
    {
        var content = Encoding.UTF8.GetBytes(
            $"<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:a=\"{Addressing}\" xmlns:w=\"{Wsman}\"><s:Header>" +
            $"<a:Action s:mustUnderstand=\"true\">{action}</a:Action><a:To s:mustUnderstand=\"true\">/wsman</a:To><w:ResourceURI s:mustUnderstand=\"true\">{resource}</w:ResourceURI>" +
            $"<a:MessageID>uuid:{Guid.NewGuid()}</a:MessageID><a:ReplyTo><a:Address>{Addressing}/role/anonymous</a:Address></a:ReplyTo><w:OperationTimeout>PT60S</w:OperationTimeout>{selectors}" +
            $"</s:Header><s:Body>{body}</s:Body></s:Envelope>");
        // The first request carries no Authorization and normally gets the 401 that supplies the
        // challenge. A 401 with attempt above 2 throws, so at most four requests are made.
        for (int attempt = 0; ; attempt++)
        {
            // One connection is reused across requests. It is reopened after an I/O error or a
            // "Connection: close".
            stream ??= await AmtWire.ConnectAsync(host, port, fingerprint);
            var request = new StringBuilder($"POST /wsman HTTP/1.1\r\nHost: {host}:{port}\r\nContent-Type: application/soap+xml; charset=utf-8\r\nContent-Length: {content.Length}\r\n");
            if (challenge is not null) request.Append("Authorization: ").Append(Authorization()).Append("\r\n");
            var head = Encoding.ASCII.GetBytes(request.Append("\r\n").ToString());
            int status; Dictionary<string, string> headers; byte[] reply;
            try
            {
                await stream.WriteAsync(head, 0, head.Length);
                await stream.WriteAsync(content, 0, content.Length);
                await stream.FlushAsync();
                (status, headers, reply) = await ReadResponseAsync(stream);
            }
            catch { stream.Dispose(); stream = null; throw; }
            if (headers.TryGetValue("connection", out var connection) && connection.Equals("close", StringComparison.OrdinalIgnoreCase)) { stream.Dispose(); stream = null; }
            if (status == 401)
            {
                headers.TryGetValue("www-authenticate", out var offered);
                bool stale = offered?.IndexOf("stale=\"true\"", StringComparison.OrdinalIgnoreCase) >= 0;
                // A second 401 for a challenge already in use means bad credentials, unless the
                // firmware marks the nonce stale.
                if (offered is null || !offered.StartsWith("Digest ", StringComparison.OrdinalIgnoreCase) || attempt > 2 || challenge is not null && !stale)
                    throw new UnauthorizedAccessException("The firmware refused the user name or password.");
                challenge = offered; nonceCount = 0;
                continue;
            }
            XElement? soap = null;
            // An unparseable body counts as no body; the status check below then reports the HTTP
            // status.
            try { soap = XDocument.Parse(Encoding.UTF8.GetString(reply)).Root?.Elements().FirstOrDefault(e => e.Name.LocalName == "Body"); }
            catch (System.Xml.XmlException) { }
            // A SOAP fault is reported ahead of the status, so the firmware's own text is shown
            // even with a non-200 answer.
            if (soap?.Elements().FirstOrDefault(e => e.Name.LocalName == "Fault") is { } fault)
                throw new InvalidOperationException("The firmware refused the request: " + (fault.Descendants().LastOrDefault(e => e.Name.LocalName == "Text")?.Value ?? fault.Value));
            if (status != 200 || soap is null) throw new IOException($"The firmware answered HTTP {status}.");
            return soap;
        }
    }

    private string Authorization()
    {
        // Skips the 7-character "Digest " prefix that SendAsync checked.
        var args = AmtWire.Parameters(challenge!.Substring(7));
        args.TryGetValue("realm", out var realm); args.TryGetValue("nonce", out var nonce);
        // nc is eight lowercase hex digits, e.g. the third request under one nonce sends 00000003.
        string nc = (++nonceCount).ToString("x8"), cnonce = Guid.NewGuid().ToString("N");
        string response = AmtWire.Digest(user, password, realm ?? "", "POST", "/wsman", nonce ?? "", nc, cnonce, "auth");
        return $"Digest username=\"{user}\", realm=\"{realm}\", nonce=\"{nonce}\", uri=\"/wsman\", qop=auth, nc={nc}, cnonce=\"{cnonce}\", response=\"{response}\"" +
            (args.TryGetValue("opaque", out var opaque) ? $", opaque=\"{opaque}\"" : "");
    }

    private static async Task<(int Status, Dictionary<string, string> Headers, byte[] Body)> ReadResponseAsync(Stream stream)
    {
        var statusLine = (await AmtWire.ReadLineAsync(stream)).Split(' ');
        if (statusLine.Length < 2 || !statusLine[0].StartsWith("HTTP/") || !int.TryParse(statusLine[1], out int status))
            throw new InvalidDataException("The firmware did not answer with HTTP.");
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Header names are case-insensitive; a repeated header keeps its last value. Lines with no
        // colon, or a leading one, are ignored.
        for (string line; (line = await AmtWire.ReadLineAsync(stream)).Length > 0;)
            if (line.IndexOf(':') is > 0 and var colon) headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
        var body = new MemoryStream();
        if (headers.TryGetValue("transfer-encoding", out var encoding) && encoding.Equals("chunked", StringComparison.OrdinalIgnoreCase))
        {
            // Chunk sizes are hex with any ";" extension dropped, e.g. "1a" is 26 bytes. The loop
            // step consumes the CRLF after each chunk. The zero chunk ends the loop, then trailers
            // are read up to the blank line.
            for (int size; (size = Convert.ToInt32((await AmtWire.ReadLineAsync(stream)).Split(';')[0].Trim(), 16)) > 0; await AmtWire.ReadLineAsync(stream))
                body.Write(await AmtWire.ReadExactAsync(stream, size), 0, size);
            while ((await AmtWire.ReadLineAsync(stream)).Length > 0) { }
        }
        else if (headers.TryGetValue("content-length", out var length) && int.TryParse(length, out int size))
            body.Write(await AmtWire.ReadExactAsync(stream, size), 0, size);
        return (status, headers, body.ToArray());
    }
}

/// <summary>What the AMT management and redirection connections share: the pinned TLS connection, digest authentication, redirection start.</summary>
static class AmtWire
{
    internal static async Task<Stream> ConnectAsync(string host, int port, string fingerprint)
    {
        var tcp = new TcpClient();
        try
        {
            await tcp.ConnectAsync(host, port);
            return await PinnedTls.ConnectAsync(tcp.GetStream(), fingerprint, host, "The firmware certificate does not match the saved SHA-256 fingerprint.");
        }
        catch { tcp.Dispose(); throw; }
    }

    /// <summary>Opens a redirection session ("KVMR", "IDER") and authenticates it with digest; the stream then carries that protocol.</summary>
    internal static async Task<Stream> RedirectAsync(string host, int port, string fingerprint, string user, string password, string protocol)
    {
        var stream = await ConnectAsync(host, port, fingerprint);
        try
        {
            await WriteAsync(stream, [0x10, 0, 0, 0, .. Encoding.ASCII.GetBytes(protocol)]);
            // The last byte of the 13-byte reply gives how many further bytes follow. They are
            // read and discarded to stay aligned.
            var reply = await ReadExactAsync(stream, 13);
            if (reply[0] != 0x11 || reply[1] != 0) throw new IOException("The firmware refused the redirection session (busy or not enabled).");
            await ReadExactAsync(stream, reply[12]);
            string realm = "", nonce = "", qop = "";
            while (true)
            {
                const string uri = "/RedirectionService";
                bool known = realm.Length > 0;
                // The first round sends empty realm, nonce and response to obtain the challenge.
                // The second sends the digest, with nc always 00000001 because each nonce is used
                // once.
                string cnonce = known ? Guid.NewGuid().ToString("N") : "", nc = known ? "00000001" : "";
                string response = known ? Digest(user, password, realm, "POST", uri, nonce, nc, cnonce, qop) : "";
                var data = new MemoryStream();
                foreach (var field in new[] { user, realm, nonce, uri, cnonce, nc, response, qop })
                {
                    var bytes = Encoding.UTF8.GetBytes(field);
                    // Each field has a one-byte length prefix, so every field, not only the user
                    // name, is limited to 255 UTF-8 bytes.
                    if (bytes.Length > 255) throw new ArgumentException("The firmware user name is too long.");
                    data.WriteByte((byte)bytes.Length); data.Write(bytes, 0, bytes.Length);
                }
                // The four-byte length follows BitConverter's machine byte order.
                await WriteAsync(stream, [0x13, 0, 0, 0, 4, .. BitConverter.GetBytes((int)data.Length), .. data.ToArray()]);
                var head = await ReadExactAsync(stream, 9);
                // The body is read before the type check so the stream stays at a message
                // boundary.
                var body = await ReadExactAsync(stream, BitConverter.ToInt32(head, 5));
                if (head[0] != 0x14) throw new InvalidDataException("The firmware answered the redirection authentication unexpectedly.");
                if (head[1] == 0) return stream;
                // known means a digest was already sent. A second refusal ends the loop, so there
                // are at most two rounds.
                if (known || head[4] != 4 || body.Length < 3) throw new UnauthorizedAccessException("The firmware refused the user name or password.");
                int at = 0;
                // Reads one length-prefixed field, e.g. bytes 3,'a','b','c' give "abc" and advance
                // at by 4.
                string Next() { int length = body[at]; var text = Encoding.UTF8.GetString(body, at + 1, length); at += 1 + length; return text; }
                realm = Next(); nonce = Next(); qop = Next();
            }
        }
        catch { stream.Dispose(); throw; }
    }

    internal static string Digest(string user, string password, string realm, string method, string uri, string nonce, string nc, string cnonce, string qop)
    {
        using var md5 = MD5.Create();
        string H(string text) => Convert.ToHexString(md5.ComputeHash(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
        // Lowercase hex MD5 of H(user:realm:password):nonce:nc:cnonce:qop:H(method:uri).
        return H($"{H($"{user}:{realm}:{password}")}:{nonce}:{nc}:{cnonce}:{qop}:{H($"{method}:{uri}")}");
    }

    /// <summary>
    /// Keys are lowercased and values may be quoted or bare; a duplicate key keeps its first value.
    /// E.g. realm="x", qop=auth gives realm → x and qop → auth.
    /// </summary>
    internal static Dictionary<string, string> Parameters(string text) =>
        Regex.Matches(text, "([A-Za-z-]+)\\s*=\\s*(?:\"([^\"]*)\"|([^,\\s]*))").Cast<Match>()
            .GroupBy(m => m.Groups[1].Value.ToLowerInvariant())
            .ToDictionary(g => g.Key, g => g.First().Groups[2].Success ? g.First().Groups[2].Value : g.First().Groups[3].Value);

    internal static Task WriteAsync(Stream stream, byte[] data) => stream.WriteAsync(data, 0, data.Length);

    internal static async Task<byte[]> ReadExactAsync(Stream stream, int count)
    {
        var buffer = new byte[count];
        // ReadAsync may return fewer bytes than asked; 0 means the firmware closed the connection.
        for (int done = 0; done < count;)
        {
            int read = await stream.ReadAsync(buffer, done, count - done);
            if (read == 0) throw new IOException("The firmware closed the connection.");
            done += read;
        }
        return buffer;
    }

    internal static Task<string> ReadLineAsync(Stream stream) => Wire.ReadLineAsync(stream, "The firmware");
}
