using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;

namespace VelteTix.Viewer;

public interface IConnectionLicenceGate
{
    void Validate(string permit, string fingerprint, string mode, string viewerPublicKey, string? grantId);
}

/// <summary>
/// Hardware-control licence (Wake-on-LAN, Intel AMT). A permit is the cloud's grant for one computer:
/// base64url(UTF-8 JSON {"fingerprint","mode","viewerKey","grant","expires": unix seconds}) + "." +
/// base64url(ECDSA P-256/SHA-256 signature of the first part, IEEE P-1363 or DER), signed with the VelteTix vendor key.
/// </summary>
public sealed class ConnectionLicenceGate : IConnectionLicenceGate
{
    // The vendor key: UpdateReleaseKey.PublicKeyBase64 (VelteTix.Updater/src/Updates/PackageVerification.cs).
    private const string VendorKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEdoPcT/uSsiZAJXufdWNn9AJnjnguGVOBA1QUr2Ew2gntZEI7Tt8K2cIoT6BWwMI/dSFdQQ40TbVd7tbivdd4Jg==";
    /// <summary>
    /// Parsed once when the type is first used, so every Validate call checks against this single
    /// vendor key.
    /// </summary>
    private static readonly AsymmetricKeyParameter Key = PublicKeyFactory.CreateKey(Convert.FromBase64String(VendorKey));

    public void Validate(string permit, string fingerprint, string mode, string viewerPublicKey, string? grantId)
    {
        // A null permit becomes empty and is refused as malformed. A third dot-separated segment
        // is refused too.
        var parts = (permit ?? "").Split('.');
        if (parts.Length != 2 || parts[0].Length == 0) throw Refused("The hardware licence permit is malformed.");
        // The signature covers the ASCII text of the first part exactly as received, so it is
        // verified before any JSON is decoded from it.
        if (!Signed(Encoding.ASCII.GetBytes(parts[0]), Base64Url(parts[1])))
            throw Refused("The hardware licence permit is not signed by VelteTix.");
        // The claims element is only valid while this document is alive, so CheckBinding must
        // finish before it is disposed.
        using var claims = JsonDocument.Parse(Base64Url(parts[0]));
        CheckBinding(claims.RootElement, fingerprint, mode, viewerPublicKey, grantId, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// The clock is passed in, so expiry can be checked against any instant.
    /// </summary>
    internal static void CheckBinding(JsonElement claims, string fingerprint, string mode, string viewerPublicKey, string? grantId, DateTimeOffset now)
    {
        // A missing claim, a non-string claim or a non-object root reads as "". The emptiness
        // checks below stop "" from matching "".
        string Claim(string name) => claims.ValueKind == JsonValueKind.Object && claims.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";
        // Colons, spaces and case are ignored, so "AB:CD…" and "abcd…" compare equal. The pinned
        // fingerprint must be 64 characters.
        static string Pin(string text) => (text ?? "").Replace(":", "").Replace(" ", "").ToLowerInvariant();
        if (Pin(fingerprint).Length != 64 || Pin(Claim("fingerprint")) != Pin(fingerprint)) throw Refused("The hardware licence permit was issued for another computer.");
        if (mode.Length == 0 || Claim("mode") != mode) throw Refused("The hardware licence permit was issued for another connection mode.");
        if (string.IsNullOrEmpty(viewerPublicKey) || Claim("viewerKey") != viewerPublicKey) throw Refused("The hardware licence permit was issued for another Viewer.");
        if (string.IsNullOrEmpty(grantId) || Claim("grant") != grantId) throw Refused("The hardware licence permit belongs to another grant.");
        // A fractional or out-of-range value fails TryGetInt64. Expiry equal to the current second
        // already counts as expired.
        if (!claims.TryGetProperty("expires", out var expires) || expires.ValueKind != JsonValueKind.Number || !expires.TryGetInt64(out long seconds) || seconds <= now.ToUnixTimeSeconds())
            throw Refused("The hardware licence permit has expired.");
    }

    private static bool Signed(byte[] data, byte[] signature)
    {
        try
        {
            // A 64-byte signature is read as raw r||s (32 bytes each for P-256). Any other length
            // is parsed as DER.
            var signer = SignerUtilities.GetSigner(signature.Length == 64 ? "SHA-256withPLAIN-ECDSA" : "SHA-256withECDSA");
            signer.Init(false, Key);
            signer.BlockUpdate(data, 0, data.Length);
            // Parse and verify errors return false, so they surface as the "not signed" refusal.
            return signer.VerifySignature(signature);
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException or IOException or CryptoException) { return false; }
    }

    private static byte[] Base64Url(string text)
    {
        // This converts the base64url alphabet and pads to a multiple of 4. For example, 43
        // characters get one '=' to make 44. A length with remainder 1 cannot decode and is
        // refused as malformed.
        try { return Convert.FromBase64String(text.Replace('-', '+').Replace('_', '/').PadRight(text.Length + (4 - text.Length % 4) % 4, '=')); }
        catch (FormatException) { throw Refused("The hardware licence permit is malformed."); }
    }

    /// <summary>
    /// Every refusal uses one exception type, so callers can catch all of them together.
    /// </summary>
    private static UnauthorizedAccessException Refused(string message) => new(message);
}
