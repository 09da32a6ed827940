using System.Text.Json;
using VelteTix.Shared;

namespace VelteTix.Viewer;

/// <summary>The saved address book in the Viewer's data folder.</summary>
public static class AddressBook
{
    private static string ComputersFile => Path.Combine(AppFiles.Root, "computers.json");
    private static string FoldersFile => Path.Combine(AppFiles.Root, "folders.json");

    public static List<Computer> Load() => Read<List<Computer>>(ComputersFile) ?? [];

    public static HashSet<string> LoadFolders() =>
        new(Read<string[]>(FoldersFile) ?? [], StringComparer.OrdinalIgnoreCase);

    public static void Save(IEnumerable<Computer> computers) => Write(ComputersFile, computers.ToArray());

    public static void SaveFolders(IEnumerable<string> folders) => Write(FoldersFile, folders.OrderBy(f => f).ToArray());

    private static T? Read<T>(string path) where T : class =>
        File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), Phonebook.Options) : null;

    private static void Write<T>(string path, T value)
    {
        Directory.CreateDirectory(AppFiles.Root);
        AppFiles.Write(path, JsonSerializer.Serialize(value, Phonebook.Options));
    }
}
