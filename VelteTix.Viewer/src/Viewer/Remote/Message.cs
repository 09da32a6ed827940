using System.Text.Json;
using VelteTix.Shared.Protocol;

namespace VelteTix.Viewer.Remote;

/// One message of a session. On the wire: a 4-byte big-endian header length, the header as UTF-8 JSON
/// {"type","id","reply","error","size","data"}, then `size` bytes. id != 0 asks for an answer whose reply is that id;
/// an answer with an error is a refusal.
public sealed class Message
{
    public string Type { get; init; } = "";
    public JsonElement Data { get; init; }
    public byte[]? Bytes { get; init; }
    /// <summary>
    /// Set by the framing code. RequestAsync matches Reply against the Id it sent.
    /// </summary>
    internal long Id { get; init; }
    internal long Reply { get; init; }
    internal string? Error { get; init; }
    /// <summary>
    /// A JSON null in Data comes back as null despite the non-null return type.
    /// </summary>
    public T Read<T>() => Data.Deserialize<T>(Wire.Json)!;
}
