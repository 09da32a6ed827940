/*
 * Computes a status label for each given computer. Cloud entries are checked against one presence
 * list fetched once, while direct entries are probed in parallel with a short timeout each. Both
 * paths fill one dictionary keyed by computer, and cancellation of the caller's token is rethrown
 * rather than turned into a label.
 */
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using VelteTix.Shared;

namespace VelteTix.Viewer;

internal static class ConnectionAvailability {
    internal static async Task<IReadOnlyDictionary<Computer, string>> ScanAsync(
        IEnumerable<Computer> computers,
        Func<CancellationToken, Task<CloudComputer[]>> cloudPresence,
        Func<Computer, CancellationToken, Task<(string Fingerprint, string ServerFingerprint)>> directProbe,
        CancellationToken ct = default) {
        var entries = computers.ToArray();
        var result = new Dictionary<Computer, string>();
        if (entries.Any(static c => c.CloudConnection)) {
            CloudComputer[]? presence = null;
            var unavailable = "Sign in required";
            // Without a presence callback, presence stays null and every cloud entry gets the
            // sign-in label.
            if (cloudPresence is not null) {
                // An unauthorized error keeps the sign-in label, while I/O, HTTP or JSON failures
                // label every cloud entry as cloud status unavailable.
                try { presence = await cloudPresence(ct).ConfigureAwait(false); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (UnauthorizedAccessException) { unavailable = "Sign in required"; }
                catch (Exception ex) when (ex is IOException or HttpRequestException or JsonException) { unavailable = "Cloud status unavailable"; }
            }
            foreach (var computer in entries.Where(static c => c.CloudConnection)) {
                if (presence is null) { result[computer] = unavailable; continue; }
                // A match needs both server id and grant id; a case-insensitive fingerprint
                // mismatch reports identity changed before online state is checked.
                var state = presence.FirstOrDefault(p => p.ServerId == computer.CloudServerId && p.GrantId == computer.CloudGrantId);
                result[computer] = state is null
                    ? "Access not available"
                    : !state.Fingerprint.Equals(computer.Fingerprint, StringComparison.OrdinalIgnoreCase)
                        ? "Identity changed"
                        : state.Online ? "Online" : "Offline";
            }
        }
        var probes = entries.Where(static c => !c.CloudConnection).Select(async computer => {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Linking to the caller's token lets the filters below tell a timeout, reported as not
            // reachable, from caller cancellation, which is rethrown.
            timeout.CancelAfter(1500);
            try {
                var probe = await directProbe(computer, timeout.Token).ConfigureAwait(false);
                return (computer, probe.ServerFingerprint.Equals(computer.Fingerprint, StringComparison.OrdinalIgnoreCase)
                    ? "ZALDEREN Server (verified)" : "ZALDEREN Server (identity changed)");
            } catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or ArgumentException or System.Security.Authentication.AuthenticationException) {
                return (computer, "Not reachable");
            }
        });
        // Awaiting all probes together runs them concurrently.
        foreach (var (computer, state) in await Task.WhenAll(probes).ConfigureAwait(false)) result[computer] = state;
        return result;
    }
}
