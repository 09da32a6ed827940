// Stand-in: the ZALDEREN Server stand-in's file transfer and voice (not the product). Files: one folder of its own,
// `--files DIR` (default: a temp folder it makes with a file and a subfolder), printed when first used; paths outside it
// are refused. Voice: the audio a session sends is sent straight back to it, so the Viewer plays what it recorded.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

namespace VelteTix.Stubs;

internal static class FilesAndVoice
{
    static readonly Lazy<string> root = new(Root);
    static readonly ConcurrentDictionary<string, long> uploads = new();
    static readonly ConcurrentDictionary<ServerSession, long> voice = new();

    internal static async Task HandleAsync(ServerSession session, ServerMessage message)
    {
        bool files = message.Type.StartsWith("files.");
        if (!ZalderenServer.Rights.HasFlag(files ? AccessRights.Transfer : AccessRights.Voice) || session.Login.Mode != "control" && session.Login.Mode != (files ? "files" : "voice"))
            if (message.Id == 0) return;
            else throw new InvalidOperationException((files ? "File transfer" : "Voice chat") + " is not allowed in this session.");
        JsonElement data = message.Data;
        string Remote() => data.GetProperty("path").GetString() ?? "";
        switch (message.Type)
        {
            case "files.list":
                string folder = Resolve(Remote());
                if (!Directory.Exists(folder)) throw NotFound(Remote());
                var entries = new DirectoryInfo(folder).EnumerateFileSystemInfos().OrderBy(entry => entry is FileInfo).ThenBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase)
                    .Select(entry => new { name = entry.Name, folder = entry is DirectoryInfo, size = (entry as FileInfo)?.Length ?? 0, modified = entry.LastWriteTimeUtc }).ToArray();
                Console.WriteLine($"files: listed /{Relative(folder)} ({entries.Length} entries)");
                await session.ReplyAsync(message, new { path = Relative(folder), entries });
                break;
            case "files.download":
                string file = Resolve(Remote());
                if (!File.Exists(file)) throw NotFound(Remote());
                await using (FileStream input = File.OpenRead(file))
                {
                    long offset = Math.Clamp(data.GetProperty("offset").GetInt64(), 0, input.Length);
                    byte[] chunk = new byte[Math.Min(input.Length - offset, Math.Clamp(data.GetProperty("length").GetInt32(), 0, 1 << 20))];
                    input.Position = offset;
                    await input.ReadExactlyAsync(chunk);
                    if (offset + chunk.Length == input.Length) Console.WriteLine($"files: sent /{Relative(file)} ({input.Length} bytes)");
                    await session.ReplyAsync(message, new { size = input.Length }, chunk);
                }
                break;
            case "files.upload":
                string target = Resolve(Remote());
                if (!Directory.Exists(Path.GetDirectoryName(target))) throw NotFound(Remote());
                File.Create(target).Dispose();
                uploads[target] = data.GetProperty("size").GetInt64();
                await session.ReplyAsync(message);
                break;
            case "files.upload.data":
                string part = Path.GetFullPath(Path.Combine(root.Value, Remote().TrimStart('/')));
                if (message.Bytes is null || !uploads.ContainsKey(part)) return;
                await using (FileStream output = new(part, FileMode.Open, FileAccess.Write))
                {
                    output.Position = data.GetProperty("offset").GetInt64();
                    await output.WriteAsync(message.Bytes);
                }
                break;
            case "files.upload.end":
                string done = Resolve(Remote());
                if (!uploads.TryRemove(done, out long expected)) throw new InvalidOperationException("No upload of /" + Relative(done) + " is in progress.");
                long size = new FileInfo(done).Length;
                Console.WriteLine($"files: received /{Relative(done)} ({size} of {expected} bytes)");
                await session.ReplyAsync(message, new { size });
                break;
            case "voice.start":
                voice[session] = 0;
                Console.WriteLine($"voice: started by {session.Login.Username} ({data}); audio is sent back as it arrives");
                await session.ReplyAsync(message);
                break;
            case "voice.audio":
                if (message.Bytes is null || !voice.TryGetValue(session, out long echoed)) return;
                voice[session] = echoed + message.Bytes.Length;
                await session.SendAsync("voice.audio", null, message.Bytes);
                break;
            case "voice.stop":
                voice.TryRemove(session, out long total);
                Console.WriteLine($"voice: stopped; {total} bytes of audio sent back");
                await session.ReplyAsync(message);
                break;
            default:
                if (message.Id != 0) throw new InvalidOperationException($"This Server does not know the request '{message.Type}'.");
                break;
        }
    }

    static string Resolve(string path)
    {
        string full = Path.GetFullPath(Path.Combine(root.Value, path.TrimStart('/')));
        return full == root.Value || full.StartsWith(root.Value + Path.DirectorySeparatorChar) ? full
            : throw new InvalidOperationException($"/{path.TrimStart('/')} is outside the folder this Server shares.");
    }

    static string Relative(string full) => full == root.Value ? "" : Path.GetRelativePath(root.Value, full).Replace('\\', '/');

    static FileNotFoundException NotFound(string path) => new($"The remote path was not found: /{path.Trim('/')}");

    static string Root()
    {
        string folder = ZalderenServer.Files is { } files ? Directory.CreateDirectory(files).FullName : Directory.CreateTempSubdirectory("zalderen-files-").FullName;
        if (ZalderenServer.Files is null)
        {
            Directory.CreateDirectory(Path.Combine(folder, "Documents"));
            File.WriteAllText(Path.Combine(folder, "readme.txt"), "Shared by the ZALDEREN Server stand-in.\n");
            File.WriteAllBytes(Path.Combine(folder, "Documents", "sample.bin"), RandomNumberGenerator.GetBytes(300_000));
        }
        Console.WriteLine("files: sharing " + folder);
        return Path.TrimEndingDirectorySeparator(folder);
    }
}
