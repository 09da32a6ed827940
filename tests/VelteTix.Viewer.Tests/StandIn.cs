using System.Diagnostics;
using System.Text.RegularExpressions;

namespace VelteTix.Viewer.Tests;

/// <summary>Runs one stand-in from stubs/ (`dotnet VelteTix.Stubs.dll KIND ...`) for the length of a test.</summary>
internal sealed class StandIn : IDisposable
{
    private readonly Process process;
    private readonly List<string> lines = new();

    private StandIn(string[] args)
    {
        string root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "VelteTix.sln"))) root = Path.GetDirectoryName(root.TrimEnd('/'))!;
        string configuration = AppContext.BaseDirectory.Contains("/Release/") ? "Release" : "Debug";
        var start = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        // Each argument is quoted so it arrives as one argument.
        start.Arguments = "\"" + Path.Combine(root, "stubs", "bin", configuration, "net10.0", "VelteTix.Stubs.dll") + "\" " +
            string.Join(" ", args.Select(a => "\"" + a + "\""));
        process = Process.Start(start)!;
        // Standard output and error go to one list. PulseAll wakes any WaitFor.
        process.OutputDataReceived += (_, e) => { if (e.Data is not null) lock (lines) { lines.Add(e.Data); Monitor.PulseAll(lines); } };
        process.ErrorDataReceived += (_, e) => { if (e.Data is not null) lock (lines) { lines.Add(e.Data); Monitor.PulseAll(lines); } };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    internal static StandIn Start(params string[] args) => new(args);

    /// <summary>Waits for a printed line that matches, and returns its first group (or the whole line).</summary>
    internal string WaitFor(string pattern, int seconds = 30)
    {
        var regex = new Regex(pattern);
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        lock (lines)
            for (int seen = 0; ; )
            {
                for (; seen < lines.Count; seen++)
                    if (regex.Match(lines[seen]) is { Success: true } match)
                        return match.Groups.Count > 1 ? match.Groups[1].Value : match.Value;
                var left = deadline - DateTime.UtcNow;
                if (left <= TimeSpan.Zero || process.HasExited && !Monitor.Wait(lines, 200))
                    throw new TimeoutException("The stand-in did not print /" + pattern + "/:\n" + string.Join("\n", lines));
                // Waits at most a second at a time, so the deadline and process exit are checked
                // again.
                Monitor.Wait(lines, left < TimeSpan.FromSeconds(1) ? left : TimeSpan.FromSeconds(1));
            }
    }

    public void Dispose()
    {
        // The process may exit between the check and Kill.
        try { if (!process.HasExited) process.Kill(); } catch (InvalidOperationException) { }
        process.Dispose();
    }
}
