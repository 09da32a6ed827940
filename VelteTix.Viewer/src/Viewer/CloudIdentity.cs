using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using VelteTix.Shared;

namespace VelteTix.Viewer;

/// <summary>
/// The Viewer's own RSA key pair, kept in its data folder. The cloud binds sessions and permits to its public key
/// (base64 SubjectPublicKeyInfo) and checks the signature on every request.
/// </summary>
public sealed class CloudIdentity : IDisposable
{
    readonly RSACryptoServiceProvider key;
    public string PublicKey { get; }

    CloudIdentity(RSACryptoServiceProvider key)
    {
        this.key = key;
        // The key is computed once from the public parameters only: DER SubjectPublicKeyInfo,
        // base64-encoded. It is sent with every request.
        var info = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(DotNetUtilities.GetRsaPublicKey(key.ExportParameters(false)));
        PublicKey = Convert.ToBase64String(info.GetDerEncoded());
    }

    public static CloudIdentity LoadViewer()
    {
        string path = Path.Combine(AppFiles.Root, "viewer-identity.xml");
        var key = new RSACryptoServiceProvider();
        try
        {
            if (File.Exists(path))
            {
                key.FromXmlString(File.ReadAllText(path));
                // The file is kept only if it holds a private key of at least 2048 bits.
                // Otherwise, and also on unreadable XML or I/O errors, a new key overwrites it,
                // which changes PublicKey and detaches anything the service bound to the old key.
                if (key.KeySize >= 2048 && !key.PublicOnly) return new(key);
            }
        }
        catch (Exception error) when (error is CryptographicException or System.Xml.XmlException or IOException) { }
        key.Dispose();
        key = new RSACryptoServiceProvider(2048);
        Directory.CreateDirectory(AppFiles.Root);
        // ToXmlString(true) writes the private parameters into the file.
        AppFiles.Write(path, key.ToXmlString(true));
        return new(key);
    }

    /// <summary>Signs "METHOD\nPATH\nTIME\nbase64(SHA-256(body))" (RSA PKCS#1 v1.5, SHA-256).</summary>
    internal void Sign(HttpRequestMessage request, byte[] body)
    {
        // Unix milliseconds as a decimal string. The header and the signed text must carry the
        // same string.
        string time = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
        string hash;
        using (var sha = SHA256.Create()) hash = Convert.ToBase64String(sha.ComputeHash(body));
        // Only the path and query are signed, not the host. The body hash is base64 of SHA-256
        // over the exact bytes sent.
        byte[] text = Encoding.UTF8.GetBytes($"{request.Method.Method}\n{request.RequestUri!.PathAndQuery}\n{time}\n{hash}");
        request.Headers.Add("X-VelteTix-Key", PublicKey);
        request.Headers.Add("X-VelteTix-Time", time);
        request.Headers.Add("X-VelteTix-Signature", Convert.ToBase64String(key.SignData(text, "SHA256")));
    }

    public void Dispose() => key.Dispose();
}

sealed record CloudAccount(string Email, string Session, string Subject);

/// <summary>The signed-in account of this Viewer (cloud-account.json in the Viewer's data folder).</summary>
static class CloudAccountStore
{
    static string FilePath => Path.Combine(AppFiles.Root, "cloud-account.json");

    public static CloudAccount Load()
    {
        try
        {
            // A missing file or unreadable JSON yields an empty account. I/O errors are not
            // caught, and null fields read as "".
            if (!File.Exists(FilePath)) return new("", "", "");
            var saved = JsonSerializer.Deserialize<CloudAccount>(File.ReadAllText(FilePath), CloudApi.Json);
            return saved is null ? new("", "", "") : new(saved.Email ?? "", saved.Session ?? "", saved.Subject ?? "");
        }
        catch (JsonException) { return new("", "", ""); }
    }

    public static void Save(CloudAccount account)
    {
        Directory.CreateDirectory(AppFiles.Root);
        AppFiles.Write(FilePath, JsonSerializer.Serialize(account, CloudApi.Json));
    }
}
