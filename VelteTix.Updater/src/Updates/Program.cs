/*
 * Entry point that runs only under the LocalSystem account with exactly two arguments. It then
 * runs the update service, a single update check, or a worker, each for a role of Server or Viewer
 * or for a worker id. Any other input returns exit code 1, and an exception is logged and also
 * returns 1.
 */
using System.Runtime.CompilerServices;
using System.Security.Principal;

namespace VelteTix.Updates;

internal static class Program
{
    private static int Main(string[] args)
    {
        try
        {
            if (args.Length != 2 || !WindowsIdentity.GetCurrent().IsSystem) return 1;
            if (args[0] == "--service" && args[1] is "Server" or "Viewer")
            {
                RunService(args[1]);
                return 0;
            }
            if (args[0] == "--check" && args[1] is "Server" or "Viewer")
            {
                Check(args[1]);
                return 0;
            }
            // The worker id must be exactly 32 characters, each 0-9, a-f or A-F; anything else
            // falls through to exit code 1.
            if (args[0] == "--worker" && args[1].Length == 32 && args[1].All(Uri.IsHexDigit))
            {
                Worker(args[1]);
                return 0;
            }
        }
        catch (Exception ex)
        {
            UpdateStorage.Log("Updater stopped: " + ex.GetType().Name + ": " + ex.Message);
        }
        return 1;
    }
    [MethodImpl(MethodImplOptions.NoInlining)] private static void RunService(string role) => UpdateServiceRuntime.Run(role);
    [MethodImpl(MethodImplOptions.NoInlining)] private static void Check(string role) => UpdateCoordinator.CheckOnceAsync(role, CancellationToken.None).GetAwaiter().GetResult();
    [MethodImpl(MethodImplOptions.NoInlining)] private static void Worker(string id) => UpdateCoordinator.RunWorkerAsync(id).GetAwaiter().GetResult();
}
