using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace VelteTix.Shared.Net;

/// TLS to a peer known only by its certificate's SHA-256 fingerprint (the pin), as ZALDEREN Server and Intel AMT are.
internal static class PinnedTls
{
    /// Completes the handshake over transport; a certificate other than the pinned one fails with mismatch.
    internal static async Task<SslStream> ConnectAsync(Stream transport, string pin, string host, string mismatch)
    {
        pin = pin.Replace(" ", "").Replace(":", "").ToUpperInvariant(); string? seen = null;
        SslStream tls = new(transport, false, (_, certificate, _, _) => (seen = certificate is null ? "" : Hash(certificate)) == pin);
        try { await tls.AuthenticateAsClientAsync(host, null, SslProtocols.Tls12, false); return tls; }
        catch (Exception) when (seen is not null && seen != pin) { tls.Dispose(); throw new AuthenticationException(mismatch); }
        catch { tls.Dispose(); throw; }
    }

    internal static string Hash(X509Certificate certificate) { using SHA256 sha = SHA256.Create(); return Convert.ToHexString(sha.ComputeHash(certificate.GetRawCertData())); }
}
