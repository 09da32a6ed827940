using System.IO.Compression;
using System.Security.Authentication;
using VelteTix.Viewer;

namespace VelteTix.Viewer.Tests;

public class SessionRuleTests
{
    [Fact]
    public async Task FingerprintMismatchIsRefused()
    {
        using StandIn server = SessionTests.StartServer(out Computer computer);
        RemoteClient client = new();
        // A 64-character fingerprint that is well formed but differs from the server's is refused
        // as a changed identity.
        var changed = await Assert.ThrowsAsync<AuthenticationException>(() => client.ConnectAsync(computer.Host, computer.Port, new string('A', 64), Access("control")));
        Assert.Contains("identity changed", changed.Message);
        // "12:34" is too short to be a fingerprint, so it fails as a bad argument rather than as a
        // changed identity.
        await Assert.ThrowsAsync<ArgumentException>(() => new RemoteClient().ConnectAsync(computer.Host, computer.Port, "12:34", Access("control")));
        // A refused connection leaves the client disconnected.
        Assert.False(client.IsConnected);
        RemoteClient pinned = new();
        // Colons and case are ignored when fingerprints are compared. The 64 characters are
        // written as 32 lower-case pairs joined by colons, 95 characters in all, and still match.
        await pinned.ConnectAsync(computer.Host, computer.Port, string.Join(":", Enumerable.Range(0, 32).Select(i => computer.Fingerprint.Substring(i * 2, 2))).ToLowerInvariant(), Access("control"));
        Assert.True(pinned.IsConnected);
        await pinned.DisposeAsync();
    }

    [Fact]
    public async Task ScanTellsVerifiedChangedAndUnreachable()
    {
        using StandIn server = SessionTests.StartServer(out Computer verified);
        // Same port as the running server, but the pinned fingerprint differs.
        Computer changed = new() { Name = "changed", Host = "127.0.0.1", Port = verified.Port, Fingerprint = new string('B', 64) };
        // Port 1 is expected to have no listener here.
        Computer stopped = new() { Name = "stopped", Host = "127.0.0.1", Port = 1, Fingerprint = verified.Fingerprint };
        var states = await ConnectionAvailability.ScanAsync([verified, changed, stopped], null!, (c, ct) => RemoteClient.ProbeAsync(c.Host, c.Port, ct));
        Assert.Equal("ZALDEREN Server (verified)", states[verified]);
        Assert.Equal("ZALDEREN Server (identity changed)", states[changed]);
        Assert.Equal("Not reachable", states[stopped]);
    }

    /// <summary>
    /// Builds a deflated payload of 4-byte pixels: w*h pixels by default, or exactly `pixels` to
    /// make it short. For example, a 3x2 region is 6 pixels, or 24 bytes before compression.
    /// </summary>
    static (FrameInfo, byte[]) Region(int width, int height, int x, int y, int w, int h, uint color, bool key, int pixels = -1)
    {
        using MemoryStream packed = new();
        using (DeflateStream deflate = new(packed, CompressionMode.Compress))
            for (int i = 0; i < (pixels < 0 ? w * h : pixels); i++) deflate.Write(BitConverter.GetBytes(color), 0, 4);
        return (new FrameInfo(1, key, 0, width, height, x, y, w, h), packed.ToArray());
    }

    [Fact]
    public void FrameAssemblerJoinsKeyFramesAndRegions()
    {
        using FrameAssembler assembler = new();
        void Apply((FrameInfo Info, byte[] Bytes) frame) => assembler.Apply(frame.Info, frame.Bytes);
        // A region is refused until a key frame has set up the picture.
        Assert.Throws<InvalidDataException>(() => Apply(Region(8, 6, 0, 0, 2, 2, 0xFF0000FF, false)));
        // A key frame must cover the whole picture. Here 4x6 of 8x6 is refused.
        Assert.Throws<InvalidDataException>(() => Apply(Region(8, 6, 0, 0, 4, 6, 0xFF0000FF, true)));
        Apply(Region(8, 6, 0, 0, 8, 6, 0xFF0000FF, true));
        // x + w would overflow int. The bounds check must still report it, even with an empty
        // payload.
        Assert.Contains("outside its picture", Assert.Throws<InvalidDataException>(() => Apply(Region(8, 6, int.MaxValue, 0, 2, 2, 0xFFFF0000, false, 0))).Message);
        // Green covers x 2..4 and y 3..4.
        Apply(Region(8, 6, 2, 3, 3, 2, 0xFF00FF00, false));
        // This region ends at x 9 and y 7, past the 8x6 picture.
        Assert.Throws<InvalidDataException>(() => Apply(Region(8, 6, 6, 5, 3, 2, 0xFFFF0000, false)));
        // Only 3 pixels arrive for a 2x2 region.
        Assert.Throws<InvalidDataException>(() => Apply(Region(8, 6, 0, 0, 2, 2, 0xFFFF0000, false, 3)));
        // A region whose picture size differs from the current one is refused without a key frame.
        Assert.Throws<InvalidDataException>(() => Apply(Region(4, 4, 0, 0, 2, 2, 0xFFFF0000, false)));
        // None of the refused regions changed any pixel. (5,4) lies just right of the green area
        // and stays blue.
        Bitmap picture = assembler.Bitmap!;
        Assert.Equal(Color.FromArgb(0, 255, 0).ToArgb(), picture.GetPixel(2, 3).ToArgb());
        Assert.Equal(Color.FromArgb(0, 255, 0).ToArgb(), picture.GetPixel(4, 4).ToArgb());
        Assert.Equal(Color.FromArgb(0, 0, 255).ToArgb(), picture.GetPixel(5, 4).ToArgb());
        Assert.Equal(Color.FromArgb(0, 0, 255).ToArgb(), picture.GetPixel(0, 0).ToArgb());
        // A key frame of a new size replaces the bitmap.
        Apply(Region(4, 2, 0, 0, 4, 2, 0xFFFF0000, true));
        Assert.Equal(new Size(4, 2), assembler.Bitmap!.Size);
        Assert.Equal(Color.Red.ToArgb(), assembler.Bitmap.GetPixel(3, 1).ToArgb());
    }

    static List<InputEvent> Pending(DesktopInputQueue queue)
    {
        // Reads the private queue directly, since pending events cannot otherwise be seen.
        var pending = Field<LinkedList<InputEvent>>(queue, "pending");
        return [.. pending];
    }

    [Fact]
    public void InputQueueCoalescesMovesAndFaultsOnOverload()
    {
        DesktopInputQueue queue = new(3);
        Assert.True(queue.TryWrite(new("move", 0.1, 0.1, 0)));
        // Consecutive moves collapse into one holding the latest position. The X check below
        // expects 0.2.
        Assert.True(queue.TryWrite(new("move", 0.2, 0.2, 0)));
        Assert.True(queue.TryWrite(new("button", 0.2, 0.2, 0, true)));
        // A move after a button is not merged across it, so event order is kept.
        Assert.True(queue.TryWrite(new("move", 0.3, 0.3, 0)));
        Assert.Equal(["move", "button", "move"], Pending(queue).Select(e => e.Kind));
        Assert.Equal(0.2, Pending(queue)[0].X);
        // This merges into the trailing move, so the full queue still accepts it.
        Assert.True(queue.TryWrite(new("move", 0.4, 0.4, 0)));
        Assert.False(queue.TryWrite(new("text", 0, 0, 0, false, "a")));
        Assert.True(queue.IsFaulted);
        queue = new(2);
        // Moves into a full queue are dropped without faulting it.
        queue.TryWrite(new("wheel", 0, 0, 120)); queue.TryWrite(new("wheel", 0, 0, 120));
        Assert.False(queue.TryWrite(new("move", 0.5, 0.5, 0)));
        Assert.False(queue.IsFaulted);
        // Dropping a key event faults the queue, empties it, and refuses everything afterwards.
        Assert.False(queue.TryWrite(new("key", 0, 0, 65, true)));
        Assert.True(queue.IsFaulted);
        Assert.Equal(0, queue.Count);
        Assert.False(queue.TryWrite(new("move", 0.5, 0.5, 0)));
    }

    [Fact]
    public void InputQueueKeepsSurrogatePairsWhole()
    {
        DesktopInputQueue queue = new();
        // A trailing high surrogate is held back until its partner arrives.
        Assert.True(queue.TryWrite(new("text", 0, 0, 0, false, "a\uD83D")));
        Assert.Equal(["a"], Pending(queue).Select(e => e.Text));
        // The completed pair and the following text join the pending text event.
        Assert.True(queue.TryWrite(new("text", 0, 0, 0, false, "\uDE00b")));
        Assert.Equal(["a\uD83D\uDE00b"], Pending(queue).Select(e => e.Text));
        // 4 + 59 = 63 characters fit in the event. The pair would not, so it moves whole into a
        // second event.
        Assert.True(queue.TryWrite(new("text", 0, 0, 0, false, new string('x', 59) + "\uD83D\uDE00")));
        Assert.Equal([63, 2], Pending(queue).Select(e => e.Text!.Length));
        Assert.Equal("a\uD83D\uDE00b" + new string('x', 59) + "\uD83D\uDE00", string.Concat(Pending(queue).Select(e => e.Text)));
        Assert.False(queue.TryWrite(new("text", 0, 0, 0, false, new string('y', 65))));
        Assert.True(queue.IsFaulted);
        queue = new();
        // A lone low surrogate is refused.
        Assert.False(queue.TryWrite(new("text", 0, 0, 0, false, "\uDE00")));
        queue = new();
        queue.TryWrite(new("text", 0, 0, 0, false, "\uD83D"));
        // A held high surrogate cannot be completed by a key event, so the queue faults.
        Assert.False(queue.TryWrite(new("key", 0, 0, 13, true)));
        Assert.True(queue.IsFaulted);
    }

    [Fact]
    public void TerminalCanvasFollowsEscapeSequences()
    {
        var lines = UiThread.Run(() =>
        {
            using TerminalCanvas canvas = new() { Size = new Size(900, 540) };
            // ESC[1;7H moves to row 1, column 7, so "there" overwrites "world". The OSC title up
            // to BEL prints nothing.
            canvas.Feed("hello world\r\n\u001b[31mred\u001b[0m line\u001b[1;7Hthere\u001b]0;title\u0007");
            // ESC7/ESC8 save and restore the cursor, so "!" lands after "there". ESC[2A from row 2
            // stops at row 1. "ab" plus ESC[K leaves "ab". Row 5 becomes "  z", then "q" at column
            // 4, then ESC[1D steps back so "w" replaces it.
            canvas.Feed("\u001b7\u001b[3;1Hthird\u001b8!\r\n\u001b[2Aab\u001b[K\u001b[5;3Hz\u001b[4Gq\u001b[1Dw");
            return Field<string[]>(canvas, "lines").Take(5).ToArray();
        });
        Assert.Equal(["ab", "red line", "third", "", "  zw"], lines);
        var cleared = UiThread.Run(() =>
        {
            using TerminalCanvas canvas = new() { Size = new Size(900, 540) };
            // ESC[?1049h switches to a fresh screen, so "x" is gone and only "y" shows.
            canvas.Feed("one\r\ntwo\u001b[2J\u001b[Hx\u001b[?1049hy");
            return Field<string[]>(canvas, "lines").Take(2).ToArray();
        });
        Assert.Equal(["y", ""], cleared);
    }
}
