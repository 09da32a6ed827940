using System.Net;

namespace VelteTix.Updates;

/// <summary>HTTPS only, no redirects, no decompression; every body is read against its bound.</summary>
internal sealed class UpdateTransport : IDisposable
{
    /// <summary>
    /// Redirects are off, so only the requested URL is contacted. The client timeout is infinite
    /// because each call sets its own deadline.
    /// </summary>
    readonly HttpClient client = new(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        AutomaticDecompression = DecompressionMethods.None,
        UseCookies = false,
        ConnectTimeout = TimeSpan.FromSeconds(30),
    }) { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>The signed feed envelope from UpdatePolicy.FeedUrl, at most MaximumManifestBytes.</summary>
    internal async Task<byte[]> GetManifestAsync(CancellationToken ct)
    {
        using MemoryStream envelope = new();
        await CopyAsync(new Uri(UpdatePolicy.FeedUrl), envelope, UpdatePolicy.MaximumManifestBytes, false, TimeSpan.FromMinutes(1), ct);
        return envelope.ToArray();
    }

    /// <summary>A package into a new file, exactly package.Bytes long (PackageTrust checks its digest).</summary>
    internal async Task DownloadAsync(UpdatePackage package, string destination, CancellationToken ct)
    {
        await using FileStream file = new(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        await CopyAsync(new Uri(package.Url), file, package.Bytes, true, TimeSpan.FromMinutes(30), ct);
        // Flushed to disk before the caller checks the digest.
        file.Flush(true);
    }

    async Task CopyAsync(Uri uri, Stream target, long limit, bool exact, TimeSpan timeout, CancellationToken ct)
    {
        if (uri.Scheme != Uri.UriSchemeHttps) throw new InvalidDataException("Update downloads must use HTTPS.");
        using CancellationTokenSource bounded = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // This deadline covers the headers and the whole body.
        bounded.CancelAfter(timeout);
        using HttpResponseMessage response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, bounded.Token);
        response.EnsureSuccessStatusCode();
        long? declared = response.Content.Headers.ContentLength;
        // A declared length is checked early. A missing Content-Length passes here and is enforced
        // by counting below.
        if (declared > limit || exact && declared is { } length && length != limit)
            throw new InvalidDataException("An update download has an unexpected length.");
        await using Stream source = await response.Content.ReadAsStreamAsync(bounded.Token);
        byte[] buffer = new byte[81920];
        long total = 0;
        for (int read; (read = await source.ReadAsync(buffer, bounded.Token)) > 0;)
        {
            total += read;
            // Counting enforces the bound whatever the header said.
            if (total > limit) throw new InvalidDataException("An update download exceeds its size bound.");
            await target.WriteAsync(buffer.AsMemory(0, read), bounded.Token);
        }
        // In exact mode a short body fails, so the file is always exactly package.Bytes long.
        if (exact && total != limit) throw new InvalidDataException("An update download ended early.");
    }

    public void Dispose() => client.Dispose();
}
