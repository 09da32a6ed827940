using System.Security.Cryptography;
using System.Text;
using VelteTix.Updates;
using Xunit;

namespace VelteTix.Updater.Tests;

public class PolicyTests
{
    static readonly DateTimeOffset Now = new(2025, 6, 1, 0, 0, 0, TimeSpan.Zero);
    static readonly byte[] Manifest = Encoding.UTF8.GetBytes(
        """{"Schema":1,"Product":"VelteTix","Channel":"stable","Architecture":"win-x64","Sequence":7,"IssuedAtUtc":"2025-05-01T00:00:00+00:00","ExpiresAtUtc":"2026-05-01T00:00:00+00:00","Packages":[""" +
        Json(Package("Server")) + "," + Json(Package("Viewer")) + "]}");

    internal static UpdatePackage Package(string role, string version = "1.2.3", long bytes = 10, string sha = "") => new(role, version,
        $"{UpdatePolicy.Origin}/remote-admin/downloads/VelteTix-{role}-{version}-win-x64.msi", bytes, sha == "" ? new string('a', 64) : sha);
    static string Json(UpdatePackage p) => System.Text.Json.JsonSerializer.Serialize(p);
    static byte[] Envelope(string payload, string signature) => Encoding.UTF8.GetBytes($$"""{"Payload":"{{payload}}","Signature":"{{signature}}"}""");
    static string Fails(byte[] envelope) => Assert.Throws<InvalidDataException>(() => UpdatePolicy.Verify(envelope, Now, 0)).Message;
    static readonly string Signature64 = Convert.ToBase64String(new byte[64]);

    [Fact]
    public void VerifyRefusesFeedsOutsideItsEnvelope()
    {
        Assert.Contains("size bound", Fails([]));
        Assert.Contains("size bound", Fails(new byte[UpdatePolicy.MaximumManifestBytes + 1]));
        // "YR==" decodes like "YQ==" but is not the canonical spelling.
        Assert.Contains("canonical base64", Fails(Envelope("YR==", Signature64)));
        Assert.Contains("canonical base64", Fails(Envelope(Convert.ToBase64String(Manifest), Signature64[..85] + "B==")));
        Assert.Contains("Duplicate", Fails(Encoding.UTF8.GetBytes($$"""{"Payload":"YQ==","Payload":"YQ==","Signature":"{{Signature64}}"}""")));
        Assert.Contains("invalid", Fails(Envelope("YQ==", Convert.ToBase64String(new byte[63]))));
        Assert.Contains("invalid", Fails(Encoding.UTF8.GetBytes($$"""{"Payload":"YQ==","Signature":"{{Signature64}}","Extra":1}""")));
    }

    [Fact]
    public void VerifyRefusesSignaturesNotMadeByThePinnedKey()
    {
        string payload = Convert.ToBase64String(Manifest);
        Assert.Contains("signature is invalid", Fails(Envelope(payload, Signature64)));
        using ECDsa other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        byte[] signature = other.SignData(Manifest, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        Assert.Contains("signature is invalid", Fails(Envelope(payload, Convert.ToBase64String(signature))));
    }

    [Fact]
    public void ValidateVersionAcceptsACanonicalVersion() =>
        Assert.Equal(new Version(255, 255, 65535), UpdatePolicy.ValidateVersion("255.255.65535"));

    [Theory]
    [InlineData(null)] [InlineData("")] [InlineData("1.2")] [InlineData("1.2.3.4")] [InlineData("01.2.3")] [InlineData("1.2.03")]
    [InlineData("256.0.0")] [InlineData("1.256.0")] [InlineData("1.2.65536")] [InlineData(" 1.2.3")] [InlineData("1.2.3\n")] [InlineData("1.2.-3")]
    public void ValidateVersionRefusesOthers(string? version) =>
        Assert.Throws<InvalidDataException>(() => UpdatePolicy.ValidateVersion(version));

    [Fact]
    public void ValidatePackageAcceptsOnlyTheCanonicalIdentity()
    {
        UpdatePolicy.ValidatePackage(Package("Server"));
        UpdatePolicy.ValidatePackage(Package("Viewer", bytes: UpdatePolicy.MaximumPackageBytes));
        UpdatePackage good = Package("Viewer");
        foreach (UpdatePackage? bad in new UpdatePackage?[]
        {
            null, Package("Admin"), Package("Viewer", "1.2"), good with { Url = good.Url.Replace("https:", "http:") },
            good with { Url = good.Url.Replace("Viewer-1.2.3", "Viewer-1.2.4") }, good with { Url = good.Url + "?x" },
            good with { Role = "Server" }, Package("Viewer", bytes: 0), Package("Viewer", bytes: UpdatePolicy.MaximumPackageBytes + 1),
            Package("Viewer", sha: new string('A', 64)), Package("Viewer", sha: new string('a', 63)),
        })
            Assert.Throws<InvalidDataException>(() => UpdatePolicy.ValidatePackage(bad));
    }
}
