/*
 * Turns a size-bounded signed feed envelope into a verified release manifest, reporting each
 * failure as an InvalidDataException built by Invalid. Verify first calls Decode, which bounds the
 * envelope, rejects repeated JSON names, deserializes it and decodes payload and signature from
 * canonical base64. It then checks the signature over the exact payload bytes against the pinned
 * key. Only after that does it parse the payload into UpdateManifest and check identity, sequence,
 * time window and the two packages, with ValidatePackage tying each URL to its role and version.
 * PayloadSha256 yields the same lowercase digest that Verify compares against
 * highestPayloadSha256.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace VelteTix.Updates;

/// <summary>One confined, authenticated deployment package belonging to a release.</summary>
public sealed record UpdatePackage(
    /// <summary>Product role, either Server or Viewer.</summary>
    string Role,
    /// <summary>Exact informational product version.</summary>
    string Version,
    /// <summary>Canonical HTTPS package URL.</summary>
    string Url,
    /// <summary>Exact package length.</summary>
    long Bytes,
    /// <summary>Lower-case SHA-256 package digest.</summary>
    string Sha256);

/// <summary>Public, schema-one release identity for one Windows architecture.</summary>
public sealed record UpdateManifest(
    /// <summary>Manifest schema.</summary>
    int Schema,
    /// <summary>Exact product name.</summary>
    string Product,
    /// <summary>Currently only the stable channel is public.</summary>
    string Channel,
    /// <summary>Only the current launch architecture is supported.</summary>
    string Architecture,
    /// <summary>Positive, monotonic release sequence.</summary>
    long Sequence,
    /// <summary>Issuance time, exactly UTC.</summary>
    DateTimeOffset IssuedAtUtc,
    /// <summary>Expiry time, exactly UTC and at most one year after issuance.</summary>
    DateTimeOffset ExpiresAtUtc,
    /// <summary>One Server package and one Viewer package for the same version.</summary>
    UpdatePackage[] Packages);

/// <summary>P-256 signed feed envelope. Payload is canonical UTF-8 JSON.</summary>
public sealed record SignedUpdateFeed(string Payload, string Signature);

/// <summary>Fail-closed validation shared by publishing and client tests.</summary>
public static class UpdatePolicy
{
    /// <summary>Production feed URL. HTTP and unknown hosts are outside policy.</summary>
    public const string FeedUrl = "https://messenger.vendor.example/remote-admin/updates/stable.json";
    /// <summary>Only origin supplied by the fixed production feed.</summary>
    public const string Origin = "https://messenger.vendor.example";
    /// <summary>Maximum complete feed bytes, checked before parsing or verification.</summary>
    public const int MaximumManifestBytes = 65_536;
    /// <summary>A release may remain within skew for at most one year.</summary>
    public const int MaximumValidityDays = 365;
    /// <summary>Largest already-signed installer whose full bytes may reside in memory.</summary>
    public const long MaximumPackageBytes = 256L * 1024 * 1024;

    /// <summary>
    /// Shared by envelope and manifest parsing: property names must match case exactly, a JSON
    /// property without a matching record member throws, nesting past eight levels is refused, and
    /// numbers may not arrive as quoted strings.
    /// </summary>
    static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 8,
        NumberHandling = JsonNumberHandling.Strict,
    };
    static readonly Regex CanonicalVersion = new(
        @"^(0|[1-9][0-9]{0,2})\.(0|[1-9][0-9]{0,2})\.(0|[1-9][0-9]{0,4})\z",
        RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    /// <summary>
    /// Exactly 64 lowercase hex characters, the length of a SHA-256 digest in hex; uppercase
    /// digests are refused by this pattern.
    /// </summary>
    static readonly Regex Hash = new(
        "\\A[a-f0-9]{64}\\z",
        RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    /// <summary>
    /// Throws on malformed UTF-8, and GetString is called on it only for that check.
    /// </summary>
    static readonly System.Text.UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    /// <summary>
    /// Walks the whole JSON tree depth-first and throws on the first object that repeats a property
    /// name under ordinal comparison, so names that differ only in case are not treated as repeats
    /// here.
    /// </summary>
    internal static void RejectDuplicateJsonFields(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            // The set is scoped to one object, so the same name may appear in sibling or nested
            // objects.
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in value.EnumerateObject())
            {
                if (!names.Add(item.Name)) throw Invalid("Duplicate update fields are not permitted.");
                RejectDuplicateJsonFields(item.Value);
            }
        }
        else if (value.ValueKind == JsonValueKind.Array)
            foreach (var item in value.EnumerateArray()) RejectDuplicateJsonFields(item);
    }

    /// <summary>Exact P-256 public key. The private key must never enter source control.</summary>
    const string PinnedPublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEdoPcT/uSsiZAJXufdWNn9AJnjnguGVOBA1QUr2Ew2gntZEI7Tt8K2cIoT6BWwMI/dSFdQQ40TbVd7tbivdd4Jg==";

    /// <summary>Verify the P-256 signature and semantic requirements over the exact payload bytes.</summary>
    public static UpdateManifest Verify(byte[] envelope, DateTimeOffset now, long highestSequence, string? highestPayloadSha256 = null)
    {
        (var payload, var signature) = Decode(envelope);
        // The signature is checked before the payload is parsed, so the manifest deserializer only
        // sees bytes that verify under the pinned key.
        using var key = ECDsa.Create();
        try
        {
            // The import must consume the whole key blob and produce a 256-bit key on the P-256
            // curve; trailing bytes or any other curve are refused.
            byte[] spki = Convert.FromBase64String(PinnedPublicKey);
            key.ImportSubjectPublicKeyInfo(spki, out int consumed);
            if (consumed != spki.Length || key.KeySize != 256) throw Invalid("The update feed signature is invalid.");
            var parameters = key.ExportParameters(false);
            if (parameters.Curve.Oid.Value != ECCurve.NamedCurves.nistP256.Oid.Value)
                throw Invalid("The update feed signature is invalid.");
            // The 64-byte signature length enforced in Decode matches this fixed-field form for
            // P-256, where r and s are two 32-byte values concatenated rather than DER-encoded.
            if (!key.VerifyData(
                    payload,
                    signature,
                    HashAlgorithmName.SHA256,
                    DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                throw Invalid("The update feed signature is invalid.");
        }
        catch (Exception exception) when (exception is CryptographicException or FormatException or ArgumentException)
        {
            // Malformed key or signature data produces the same message as a failed signature
            // check.
            throw Invalid("The update feed signature is invalid.");
        }

        UpdateManifest manifest;
        try
        {
            // Malformed UTF-8, malformed JSON and unknown fields in the verified payload all
            // collapse into one generic error.
            RequireUniqueJson(payload);
            manifest = JsonSerializer.Deserialize<UpdateManifest>(payload, Json)
                ?? throw Invalid("The update manifest is missing.");
        }
        catch (Exception exception) when (exception is JsonException or System.Text.DecoderFallbackException)
        {
            throw Invalid("The update manifest is invalid.");
        }

        if (manifest.Schema != 1 || manifest.Product != "VelteTix"
            || manifest.Channel != "stable" || manifest.Architecture != "win-x64")
            throw Invalid("The update manifest has an unexpected product or channel.");
        // A sequence lower than highestSequence is refused, and an equal one is checked further
        // below. Example: with highestSequence 7, sequence 8 passes, 7 passes only if the digest
        // matches, and 6 fails; highestSequence 0 means no release has been accepted yet.
        if (manifest.Sequence <= 0 || highestSequence < 0 || manifest.Sequence < highestSequence)
            throw Invalid("The update feed is older than the accepted release.");
        // Lowercase hex, the same form PayloadSha256 returns for storage.
        var payloadSha = Convert.ToHexString(SHA256.HashData(payload)).ToLowerInvariant();
        if (highestSequence != 0)
        {
            // Once a release has been accepted, the caller must supply its digest as 64 hex digits
            // in either case. Re-serving the same sequence passes only with identical payload
            // bytes, so one sequence number cannot carry two different signed manifests; a higher
            // sequence skips the digest comparison.
            if (highestPayloadSha256 == null || !Regex.IsMatch(highestPayloadSha256, "\\A[A-Fa-f0-9]{64}\\z", RegexOptions.CultureInvariant)
                || manifest.Sequence == highestSequence
                && !string.Equals(payloadSha, highestPayloadSha256, StringComparison.OrdinalIgnoreCase))
                throw Invalid("The update release sequence is inconsistent.");
        }
        // Both times must carry a zero offset. Issuance may lead now by at most five minutes,
        // expiry must be after both now and issuance, and the window may span at most 365 days.
        // Example: issued at 10:00Z passes when now is 09:56Z but fails when now is 09:54Z.
        if (manifest.IssuedAtUtc.Offset != TimeSpan.Zero || manifest.ExpiresAtUtc.Offset != TimeSpan.Zero
            || manifest.IssuedAtUtc > now.AddMinutes(5) || manifest.ExpiresAtUtc <= now
            || manifest.ExpiresAtUtc <= manifest.IssuedAtUtc
            || manifest.ExpiresAtUtc - manifest.IssuedAtUtc > TimeSpan.FromDays(MaximumValidityDays))
            throw Invalid("The update manifest has expired or its validity window is invalid.");
        // Requires exactly two entries whose roles, sorted ordinally, are Server and Viewer, in
        // any array order; a null entry yields a null role and fails, as do two Server entries.
        if (manifest.Packages is not { Length: 2 }
            || !manifest.Packages.Select(p => p?.Role).OrderBy(x => x, StringComparer.Ordinal)
                .SequenceEqual(["Server", "Viewer"]))
            throw Invalid("The update manifest must contain the Server and Viewer installers only.");
        // Every entry is validated before the version comparison below reads its fields.
        foreach (var package in manifest.Packages)
            ValidatePackage(package);
        // ValidateVersion has forced canonical form, so ordinal string equality here means equal
        // versions.
        if (manifest.Packages[0].Version != manifest.Packages[1].Version)
            throw Invalid("The update installers must belong to one coordinated release.");
        return manifest;
    }

    /// <summary>Return the exact payload digest for updater journal and rollback checks.</summary>
    public static string PayloadSha256(byte[] envelope) =>
        Convert.ToHexString(SHA256.HashData(Decode(envelope).Payload)).ToLowerInvariant();

    /// <summary>Public installers use canonical three-field numeric package versions.</summary>
    public static Version ValidateVersion(string? version)
    {
        // The regex rejects leading zeros, extra fields and non-digits before TryParse, and the
        // range checks then hold Major and Minor to 255 and Build to 65535. Example: 256.0.0
        // matches the regex but fails here, while 1.2.3 passes with Revision -1.
        if (version is null || !CanonicalVersion.IsMatch(version)
            || !Version.TryParse(version, out var parsed)
            || parsed.Major > 255 || parsed.Minor > 255 || parsed.Build > 65_535
            || parsed.Revision != -1)
            throw Invalid("An update version is invalid.");
        return parsed;
    }

    /// <summary>Fixed MSI product-separating upgrade codes; no arbitrary openers.</summary>
    public static string RoleUpgradeCode(string role) => role switch
    {
        "Server" => "A90799FD-33D7-49AE-B367-5FE865CD312E",
        "Viewer" => "DC3276F6-67C6-4CCF-B96D-1DF6CAB80C15",
        _ => throw Invalid("The update installer role is not public."),
    };

    /// <summary>
    /// Verify calls this once for each package in the manifest.
    /// </summary>
    internal static void ValidatePackage(UpdatePackage? package)
    {
        if (package is null) throw Invalid("An update installer is missing.");
        // The return value is unused; the call serves only to throw for any role other than Server
        // or Viewer.
        RoleUpgradeCode(package.Role);
        ValidateVersion(package.Version);
        // The URL must equal the one derived from role and version. Example: role Viewer with
        // version 1.2.3 requires Origin followed by
        // /remote-admin/downloads/VelteTix-Viewer-1.2.3-win-x64.msi.
        var expected = $"{Origin}/remote-admin/downloads/VelteTix-{package.Role}-{package.Version}-win-x64.msi";
        // Size must lie between one byte and 256 MiB inclusive, and the digest must be lowercase
        // hex.
        if (!string.Equals(package.Url, expected, StringComparison.Ordinal)
            || package.Bytes <= 0 || package.Bytes > MaximumPackageBytes
            || package.Sha256 == null || !Hash.IsMatch(package.Sha256))
            throw Invalid("An update installer identity is invalid.");
    }

    static (byte[] Payload, byte[] Signature) Decode(byte[] envelope)
    {
        // The size bound is applied before any JSON or base64 work.
        if (envelope is null || envelope.Length == 0 || envelope.Length > MaximumManifestBytes)
            throw Invalid("The update feed exceeds its size bound.");
        try
        {
            RequireUniqueJson(envelope);
            var signed = JsonSerializer.Deserialize<SignedUpdateFeed>(envelope, Json);
            if (signed is null) throw Invalid("The signed update feed is missing.");
            // The signature must decode to exactly 64 bytes.
            var payload = CanonicalBase64(signed.Payload);
            var signature = CanonicalBase64(signed.Signature);
            if (payload.Length == 0 || payload.Length > MaximumManifestBytes || signature.Length != 64)
                throw Invalid("The signed update feed is invalid.");
            // Throws a DecoderFallbackException, an ArgumentException caught below, when the
            // payload is not valid UTF-8; the decoded string is discarded.
            Utf8.GetString(payload);
            return (payload, signature);
        }
        catch (Exception exception) when (exception is JsonException or FormatException or ArgumentException)
        {
            throw Invalid("The signed update feed is invalid.");
        }
    }

    /// <summary>
    /// Decodes, re-encodes and requires an exact match, so whitespace or other forms that
    /// FromBase64String accepts but that do not re-encode identically are refused, leaving each
    /// byte array with one accepted encoding.
    /// </summary>
    static byte[] CanonicalBase64(string? value)
    {
        if (value is null || value.Length == 0 || value.Length > MaximumManifestBytes)
            throw Invalid("The signed update feed is invalid.");
        byte[] bytes = Convert.FromBase64String(value);
        if (Convert.ToBase64String(bytes) != value) throw Invalid("The signed update feed must use canonical base64.");
        return bytes;
    }

    /// <summary>
    /// Checks UTF-8 strictly, then parses with depth 8, no comments and no trailing commas, and
    /// rejects repeated names; the document is disposed after the walk.
    /// </summary>
    static void RequireUniqueJson(byte[] bytes)
    {
        Utf8.GetString(bytes);
        using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions
        { MaxDepth = 8, AllowTrailingCommas = false, CommentHandling = JsonCommentHandling.Disallow });
        RejectDuplicateJsonFields(document.RootElement);
    }

    internal static InvalidDataException Invalid(string message) => new(message);
}
