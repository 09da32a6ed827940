using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace VelteTix.Viewer;

/// <summary>Intel AMT KVM: a "KVMR" redirection session that carries RFB (VNC) with raw 32-bit frames.</summary>
sealed class AmtKvm
{
    private readonly SemaphoreSlim writing = new(1, 1);
    private Stream? stream;
    private Task? reader;
    private byte[] screen = [];
    private int width, height;
    private volatile bool closing;

    public event Action<Bitmap>? Frame;
    public event Action<string>? Disconnected;

    public async Task ConnectAsync(string host, int port, string fingerprint, string user, string password)
    {
        var session = await AmtWire.RedirectAsync(host, port, fingerprint, user, password, "KVMR");
        try
        {
            if (!System.Text.Encoding.ASCII.GetString(await AmtWire.ReadExactAsync(session, 12)).StartsWith("RFB 003."))
                throw new InvalidDataException("The firmware did not start a remote screen session.");
            await AmtWire.WriteAsync(session, System.Text.Encoding.ASCII.GetBytes("RFB 003.008\n"));
            var offered = await AmtWire.ReadExactAsync(session, (await AmtWire.ReadExactAsync(session, 1))[0]);
            if (!offered.Contains((byte)1)) throw new InvalidDataException("The firmware asks for a screen security type the Viewer does not support.");
            await AmtWire.WriteAsync(session, [1]);
            if (Number(await AmtWire.ReadExactAsync(session, 4), 0, 4) != 0) throw new UnauthorizedAccessException("The firmware refused the remote screen session.");
            await AmtWire.WriteAsync(session, [1]);
            var init = await AmtWire.ReadExactAsync(session, 24);
            width = Number(init, 0, 2); height = Number(init, 2, 2);
            if (width == 0 || height == 0) throw new InvalidDataException("The firmware reported an empty screen.");
            await AmtWire.ReadExactAsync(session, Number(init, 20, 4));
            screen = new byte[width * height * 4];
            await AmtWire.WriteAsync(session, [0, 0, 0, 0, 32, 24, 0, 1, 0, 255, 0, 255, 0, 255, 16, 8, 0, 0, 0, 0]);
            await AmtWire.WriteAsync(session, [2, 0, 0, 1, 0, 0, 0, 0]);
            stream = session;
            await RequestAsync(false);
        }
        catch { stream = null; session.Dispose(); throw; }
        reader = Task.Run(ReadAsync);
    }

    public Task PointerAsync(double x, double y, byte buttons) => SendAsync(
        [5, buttons, .. Big(Math.Max(0, Math.Min(width - 1, (int)Math.Round(x * (width - 1)))), 2), .. Big(Math.Max(0, Math.Min(height - 1, (int)Math.Round(y * (height - 1)))), 2)]);

    public Task KeyAsync(uint keysym, bool down) => SendAsync([4, (byte)(down ? 1 : 0), 0, 0, .. Big(keysym, 4)]);

    public async Task DisposeAsync()
    {
        closing = true;
        stream?.Dispose();
        if (reader is not null) try { await reader; } catch { }
    }

    private Task RequestAsync(bool incremental) => SendAsync([3, (byte)(incremental ? 1 : 0), 0, 0, 0, 0, .. Big(width, 2), .. Big(height, 2)]);

    private async Task SendAsync(byte[] message)
    {
        var session = stream ?? throw new InvalidOperationException("The KVM session is not connected.");
        await writing.WaitAsync();
        try { await AmtWire.WriteAsync(session, message); }
        finally { writing.Release(); }
    }

    private async Task ReadAsync()
    {
        try
        {
            var session = stream!;
            while (true)
            {
                switch ((await AmtWire.ReadExactAsync(session, 1))[0])
                {
                    case 0:
                        int rectangles = Number(await AmtWire.ReadExactAsync(session, 3), 1, 2);
                        for (int i = 0; i < rectangles; i++)
                        {
                            var r = await AmtWire.ReadExactAsync(session, 12);
                            int x = Number(r, 0, 2), y = Number(r, 2, 2), w = Number(r, 4, 2), h = Number(r, 6, 2);
                            if (Number(r, 8, 4) != 0 || x + w > width || y + h > height) throw new InvalidDataException("The firmware sent a screen update the Viewer cannot draw.");
                            var pixels = await AmtWire.ReadExactAsync(session, w * h * 4);
                            for (int row = 0; row < h; row++) Buffer.BlockCopy(pixels, row * w * 4, screen, ((y + row) * width + x) * 4, w * 4);
                        }
                        Frame?.Invoke(Snapshot());
                        await RequestAsync(true);
                        break;
                    case 2: break;
                    case 3: await AmtWire.ReadExactAsync(session, Number(await AmtWire.ReadExactAsync(session, 7), 3, 4)); break;
                    default: throw new InvalidDataException("The firmware sent an unknown screen message.");
                }
            }
        }
        catch (Exception error) { if (!closing) Disconnected?.Invoke(error.Message); }
    }

    private Bitmap Snapshot()
    {
        var bitmap = new Bitmap(width, height, PixelFormat.Format32bppRgb);
        var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
        for (int row = 0; row < height; row++) Marshal.Copy(screen, row * width * 4, data.Scan0 + row * data.Stride, width * 4);
        bitmap.UnlockBits(data);
        return bitmap;
    }

    private static int Number(byte[] data, int at, int length)
    {
        int value = 0;
        for (int i = 0; i < length; i++) value = value << 8 | data[at + i];
        return value;
    }

    private static byte[] Big(long value, int length) => Enumerable.Range(0, length).Select(i => (byte)(value >> 8 * (length - 1 - i))).ToArray();
}
