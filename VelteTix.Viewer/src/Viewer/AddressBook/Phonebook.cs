using System.Text.Json;
using VelteTix.Shared;

namespace VelteTix.Viewer;

/// <summary>Folder paths ("Office/Floor 2") and the .adlbook exchange file.</summary>
public static class Phonebook
{
    public sealed record Book(Computer[] Computers, string[] Folders);
    private sealed record BookFile(string Format, int Version, Computer[] Computers, string[] Folders);
    private const string Format = "VelteTix address book";

    /// <summary>The normal form of a folder path: segments trimmed, empty ones dropped; refuses unusable names.</summary>
    public static string Folder(string? path)
    {
        var segments = (path ?? "").Split('/', '\\').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
        if (segments.Length > 8)
            throw new ArgumentException("Folders can be nested at most 8 levels deep.");
        foreach (var segment in segments)
            if (segment is "." or ".." || segment.Length > 64 || segment.Any(char.IsControl))
                throw new ArgumentException("A folder name must be 1 to 64 characters and cannot be '.' or '..'.");
        return string.Join("/", segments);
    }

    public static string Parent(string path)
    {
        var at = path.LastIndexOf('/');
        return at < 0 ? "" : path.Substring(0, at);
    }

    /// <summary>True when path is folder itself or lies below it; every path lies within the root "".</summary>
    public static bool Within(string path, string folder) =>
        folder.Length == 0 || path.Equals(folder, StringComparison.OrdinalIgnoreCase) ||
        path.StartsWith(folder + "/", StringComparison.OrdinalIgnoreCase);

    public static bool HasValidCloudIdentity(Computer computer) =>
        computer.CloudConnection && computer.CloudServerId.Trim().Length > 0 && computer.CloudGrantId.Trim().Length > 0 &&
        computer.Fingerprint.Length == 64 && computer.Fingerprint.All(Uri.IsHexDigit);

    public static void Export(string path, Computer[] computers, string[] folders) =>
        AppFiles.Write(path, JsonSerializer.Serialize(new BookFile(Format, 1, computers, folders), Options));

    /// <summary>Reads an exported book; refuses another format or an entry that could not be saved by Connection Properties.</summary>
    public static Book Import(string path)
    {
        BookFile? file;
        try { file = JsonSerializer.Deserialize<BookFile>(File.ReadAllText(path), Options); }
        catch (JsonException) { file = null; }
        if (file is not { Format: Format, Version: 1 } || file.Computers is null)
            throw new InvalidDataException("This file is not a VelteTix address book.");
        foreach (var computer in file.Computers)
        {
            if (computer is null || string.IsNullOrWhiteSpace(computer.Id) || computer.Port is < 1 or > 65535 ||
                computer.Fingerprint.Length is not (0 or 64) || !computer.Fingerprint.All(Uri.IsHexDigit) ||
                !computer.CloudConnection && Uri.CheckHostName(computer.Host.Trim()) == UriHostNameType.Unknown)
                throw new InvalidDataException("The address book contains an invalid connection: " + computer?.Name);
            computer.Group = Folder(computer.Group);
        }
        return new(file.Computers, (file.Folders ?? []).Select(Folder).Where(f => f.Length > 0).ToArray());
    }

    internal static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
}
