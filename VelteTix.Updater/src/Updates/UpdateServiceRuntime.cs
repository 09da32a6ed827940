/*
 * Runs the updater as a Windows service for one role. Run gives the service control dispatcher a
 * table with one entry. That entry's callback registers a control handler, reports the service as
 * running, and then blocks on a loop that checks for updates until a stop or shutdown request
 * cancels it. Both delegates are held in static fields so they stay alive while native code can
 * call them.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace VelteTix.Updates;

internal static class UpdateServiceRuntime
{
    internal static void Run(string role)
    {
        var name = UpdateWindows.UpdaterService(role);
        _main = (_, _) =>
        {
            using var stop = new CancellationTokenSource();
            var handle = IntPtr.Zero;
            _handler = Handler;
            // The handle is captured by SetState, so it must be assigned before any state is
            // reported.
            handle = RegisterServiceCtrlHandlerEx(name, _handler, IntPtr.Zero);
            if (handle == IntPtr.Zero) return;
            // Reports START_PENDING (2) and then RUNNING (4) to the service manager.
            SetState(0x00000002);
            SetState(0x00000004);
            try
            {
                RunLoopAsync(role, stop.Token).GetAwaiter().GetResult();
                SetState(0x00000001);
            }
            catch (Exception ex)
            {
                UpdateStorage.Log("Update service failed: " + ex.GetType().Name);
                // On failure the service reports STOPPED with ERROR_SERVICE_SPECIFIC_ERROR (1066).
                SetState(0x00000001, 1066);
            }
            uint Handler(uint control, uint eventType, IntPtr data, IntPtr context)
            {
                // Stop (1) and shutdown (5) report STOP_PENDING and cancel the token, so
                // RunLoopAsync returns and the callback reports STOPPED.
                if (control is 0x00000001 or 0x00000005)
                {
                    SetState(0x00000003);
                    stop.Cancel();
                }
                return 0;
            }
            void SetState(uint state, uint exit = 0)
            {
                // 0x10 is SERVICE_WIN32_OWN_PROCESS. Stop and shutdown are accepted only while
                // running, and pending states get a 30-second wait hint.
                var status = new Status
                {
                    Type = 0x00000010,
                    State = state,
                    Accepted = state == 0x00000004 ? 0x00000001u | 0x00000004u : 0,
                    Win32Exit = exit,
                    WaitHint = state is 0x00000002 or 0x00000003 ? 30000u : 0,
                };
                SetServiceStatus(handle, ref status);
            }
        };
        // The empty trailing entry ends the table, as the dispatcher requires.
        var entries = new[] { new Entry { Name = name, Main = _main }, new Entry() };
        // This blocks until the service stops, and it fails if the process was not started by the
        // service manager.
        if (!StartServiceCtrlDispatcher(entries)) throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static async Task RunLoopAsync(string role, CancellationToken ct)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(20), ct);
            while (!ct.IsCancellationRequested)
            {
                try { await UpdateCoordinator.CheckOnceAsync(role, ct); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
                catch (Exception ex) { UpdateStorage.Log("Update check will retry: " + ex.GetType().Name + ": " + ex.Message); }
                // The loop polls every 15 seconds while UpdateStorage.Current exists. Otherwise it
                // waits 15 minutes plus 0 to 60 seconds of jitter, since Next excludes its upper
                // bound.
                await Task.Delay(File.Exists(UpdateStorage.Current) ? TimeSpan.FromSeconds(15) : TimeSpan.FromMinutes(15) + TimeSpan.FromSeconds(Random.Shared.Next(0, 61)), ct);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool StartServiceCtrlDispatcher([In] Entry[] table);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr RegisterServiceCtrlHandlerEx(string name, Handler handler, IntPtr context);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool SetServiceStatus(IntPtr handle, ref Status status);
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Entry { [MarshalAs(UnmanagedType.LPWStr)] public string Name; public MainCallback Main; }
    [UnmanagedFunctionPointer(CallingConvention.Winapi)] private delegate void MainCallback(int argc, IntPtr argv);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)] private delegate uint Handler(uint control, uint eventType, IntPtr data, IntPtr context);
    private struct Status { public uint Type, State, Accepted, Win32Exit, SpecificExit, Checkpoint, WaitHint; }
    private static MainCallback? _main;
    private static Handler? _handler;
}
