using System.Net;

namespace VelteTix.Shared.Cloud;

/// <summary>
/// Where the ZALDEREN cloud service answers. The environment variable VELTETIX_CLOUD_URL points a run elsewhere
/// (e.g. the local stand-in, http://127.0.0.1:PORT/); plain http is accepted only for a loopback address.
/// </summary>
public static class CloudEndpoint
{
    public const string Production = "https://cloud.vendor.example/remote-admin/v1/";
    public const string Setting = "VELTETIX_CLOUD_URL";

    public static Uri Service
    {
        get
        {
            string value = Environment.GetEnvironmentVariable(Setting) is { Length: > 0 } set ? set.Trim() : Production;
            if (!Uri.TryCreate(value.EndsWith("/") ? value : value + "/", UriKind.Absolute, out Uri? address) ||
                address.UserInfo.Length > 0 || address.Query.Length > 0 ||
                !(address.Scheme == Uri.UriSchemeHttps || address.Scheme == Uri.UriSchemeHttp && IsLoopback(address.Host)))
                throw new IOException($"The cloud service address in {Setting} must be https (or http on this computer only).");
            return address;
        }
    }

    public static bool IsLoopback(string host)
        => host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
           IPAddress.TryParse(host.Trim('[', ']'), out IPAddress? address) && IPAddress.IsLoopback(address);
}
