namespace VelteTix.Viewer;

public sealed partial class RemoteClient
{
    /// <summary>
    /// A session through the cloud relay: the relay joins this Viewer to the computer's own connection to the cloud,
    /// then TLS runs end to end, pinned to the fingerprint saved for the computer, and the cloud's permit is the login.
    /// </summary>
    internal async Task ConnectCloudAsync(CloudSession session, CloudIdentity identity, Computer computer, string mode)
    {
        Stream relay = await session.OpenRelayAsync();
        try
        {
            // A missing username becomes an empty string. The cloud permit and identity key go
            // into the login.
            await StartAsync(relay, computer.Fingerprint, new Login(computer.Username ?? "", "", mode, 1, "cloud", false,
                session.Permit, identity.PublicKey, computer.CloudGrantId, WaitForDesktopOptions));
        }
        catch
        {
            // On success the session's stream keeps the relay open. Only a failure releases it
            // here.
            relay.Dispose();
            throw;
        }
    }
}
