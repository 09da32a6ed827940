namespace VelteTix.Viewer;

/// <summary>One saved connection of the address book.</summary>
public sealed class Computer
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string Group { get; set; } = "";
    public string Host { get; set; } = "";
    public int Port { get; set; } = 4899;
    public string Username { get; set; } = "";
    public string Fingerprint { get; set; } = "";
    public string Mac { get; set; } = "";
    public string Authentication { get; set; } = "zalderen";
    public bool UseCurrentWindowsCredentials { get; set; }
    public int Quality { get; set; } = 70;
    public int ColorBits { get; set; } = 24;
    public int FrameRate { get; set; } = 30;
    public bool FitToWindow { get; set; } = true;
    public bool SyncClipboard { get; set; }
    public bool FullKeyboard { get; set; }
    public string? GatewayHost { get; set; }
    public int GatewayPort { get; set; } = 4899;
    public string? GatewayFingerprint { get; set; }
    public string GatewayUsername { get; set; } = "";
    public string GatewayAuthentication { get; set; } = "zalderen";
    public string AmtHost { get; set; } = "";
    public int AmtPort { get; set; } = 16993;
    public int AmtKvmPort { get; set; } = 16995;
    public string AmtUsername { get; set; } = "";
    public string AmtFingerprint { get; set; } = "";
    public bool CloudConnection { get; set; }
    public string CloudServerId { get; set; } = "";
    public string CloudGrantId { get; set; } = "";
    public string ManagedAccountId { get; set; } = "";

    [System.Text.Json.Serialization.JsonIgnore]
    public string Endpoint => CloudConnection ? "ZALDEREN cloud"
        : (Host.Contains(':') ? "[" + Host + "]" : Host) + ":" + Port;
}
