// Members that Mono's class libraries (the .NET Framework 4.x profile) lack, supplied once for the whole Viewer.
using System.Net;
using System.Net.Sockets;

static class MonoCompat
{
    extension(Math)
    {
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    }

    extension(char)
    {
        public static bool IsAsciiDigit(char c) => c is >= '0' and <= '9';
        public static bool IsAsciiLetterOrDigit(char c) => c is >= '0' and <= '9' or >= 'A' and <= 'Z' or >= 'a' and <= 'z';
    }

    extension(ArgumentNullException)
    {
        public static void ThrowIfNull(object? argument, [System.Runtime.CompilerServices.CallerArgumentExpression(nameof(argument))] string? name = null)
        {
            if (argument is null) throw new ArgumentNullException(name);
        }
    }

    extension(ArgumentOutOfRangeException)
    {
        public static void ThrowIfLessThan(int value, int other, [System.Runtime.CompilerServices.CallerArgumentExpression(nameof(value))] string? name = null)
        {
            if (value < other) throw new ArgumentOutOfRangeException(name, value, $"{name} must be at least {other}.");
        }
    }

    extension(Convert)
    {
        public static byte[] FromHexString(string s)
        {
            if (s.Length % 2 != 0 || !s.All(Uri.IsHexDigit)) throw new FormatException("The text is not hexadecimal.");
            var bytes = new byte[s.Length / 2];
            for (var i = 0; i < bytes.Length; i++) bytes[i] = System.Convert.ToByte(s.Substring(i * 2, 2), 16);
            return bytes;
        }

        public static string ToHexString(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", "");
    }

    extension(Environment)
    {
        public static string? ProcessPath => System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
    }

    public static string Replace(this string s, string oldValue, string newValue, StringComparison comparison)
    {
        if (comparison == StringComparison.Ordinal) return s.Replace(oldValue, newValue);
        var result = new System.Text.StringBuilder();
        int at = 0, found;
        while ((found = s.IndexOf(oldValue, at, comparison)) >= 0)
        {
            result.Append(s, at, found - at).Append(newValue);
            at = found + oldValue.Length;
        }
        return result.Append(s, at, s.Length - at).ToString();
    }

    public static bool Remove<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key, out TValue value) where TKey : notnull =>
        dictionary.TryGetValue(key, out value!) && dictionary.Remove(key);

    public static TValue GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue fallback) =>
        dictionary.TryGetValue(key, out var value) ? value : fallback;

    public static bool TryDequeue<T>(this Queue<T> queue, out T value)
    {
        var any = queue.Count > 0;
        value = any ? queue.Dequeue() : default!;
        return any;
    }

    public static async Task WaitAsync(this Task task, TimeSpan timeout)
    {
        if (await Task.WhenAny(task, Task.Delay(timeout)) != task) throw new TimeoutException();
        await task;
    }

    public static async Task WaitAsync(this Task task, CancellationToken token)
    {
        var cancelled = new TaskCompletionSource<bool>();
        using (token.Register(() => cancelled.TrySetResult(true)))
            if (await Task.WhenAny(task, cancelled.Task) != task) throw new OperationCanceledException(token);
        await task;
    }

    public static Task<int> SendAsync(this UdpClient client, byte[] datagram, IPEndPoint endPoint) =>
        client.SendAsync(datagram, datagram.Length, endPoint);
}

namespace System.Threading.Tasks
{
    /// <summary>The non-generic TaskCompletionSource of newer frameworks.</summary>
    public class TaskCompletionSource(TaskCreationOptions options = TaskCreationOptions.None)
    {
        private readonly TaskCompletionSource<object?> source = new(options);
        public Task Task => source.Task;
        public bool TrySetResult() => source.TrySetResult(null);
    }
}
