// Stand-in launcher: `dotnet run --project stubs -- server|cloud|amt [options]`. Not part of the product.
namespace VelteTix.Stubs;

internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        string[] rest = args.Skip(1).ToArray();
        switch (args.FirstOrDefault())
        {
            case "server": return await ZalderenServer.RunAsync(rest);
            case "cloud": return await CloudService.RunAsync(rest);
            case "amt": return await AmtFirmware.RunAsync(rest);
            default:
                Console.Error.WriteLine("usage: server|cloud|amt [options]");
                return 2;
        }
    }

    /// The value after `name` in args, or null.
    internal static string? Option(this string[] args, string name) => Array.IndexOf(args, name) is var at and >= 0 && at + 1 < args.Length ? args[at + 1] : null;
}
