namespace VelteTix.Shared.Cloud;

/// <summary>
/// Where the ZALDEREN cloud service answers. The environment variable VELTETIX_CLOUD_URL points a run elsewhere
/// (e.g. the local stand-in, http://127.0.0.1:PORT/).
/// </summary>
public static class CloudEndpoint
{
    public const string Production = "https://cloud.vendor.example/remote-admin/v1/";
    public const string Setting = "VELTETIX_CLOUD_URL";

    public static Uri Service
    {
        get
        {
            // An unset or empty variable means production.
            string value = Environment.GetEnvironmentVariable(Setting) is { Length: > 0 } set ? set.Trim() : Production;
            return new Uri(value.EndsWith("/") ? value : value + "/");
        }
    }
}
