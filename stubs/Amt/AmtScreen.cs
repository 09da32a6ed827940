// Stand-in for Intel AMT firmware (not the product): the KVM screen it draws and serves over RFB, showing the pointer and keys it receives.
namespace VelteTix.Stubs;

internal sealed class AmtScreen(Stream stream)
{
    private const int Width = 480, Height = 300;
    private static readonly string[] Glyphs = ["75557", "26227", "71747", "71717", "55711", "74717", "74757", "71111", "75757", "75717", "25755", "65656", "74447", "65556", "74747", "74744"];
    private readonly byte[] pixels = new byte[Width * Height * 4];
    private readonly List<(uint Key, bool Down)> keys = [];
    private int x = Width / 2, y = Height / 2, buttons;

    internal async Task RunAsync()
    {
        await stream.WriteAsync("RFB 003.008\n"u8.ToArray());
        await Read(12);
        // Only security type None is offered, so the client gets in without any password check.
        await stream.WriteAsync(new byte[] { 1, 1 });
        if ((await Read(1))[0] != 1) return;
        await stream.WriteAsync(new byte[4]);
        await Read(1);
        var name = "Intel(r) AMT stand-in"u8.ToArray();
        await stream.WriteAsync((byte[])[.. Big(Width, 2), .. Big(Height, 2), 32, 24, 0, 1, 0, 255, 0, 255, 0, 255, 16, 8, 0, 0, 0, 0, .. Big(name.Length, 4), .. name]);
        bool requested = false, changed = true;
        while (true)
        {
            switch ((await Read(1))[0])
            {
                case 0:
                    var format = await Read(19);
                    // Any pixel format other than 32-bit little-endian true colour throws and ends
                    // the session. An RFB server is instead expected to convert its pixels to
                    // whatever format the client sets.
                    if (format[3] != 32 || format[5] != 0 || format[6] != 1) throw new InvalidDataException("the stand-in serves 32-bit little-endian true colour only");
                    break;
                case 2: var encodings = await Read(3); await Read((encodings[1] << 8 | encodings[2]) * 4); break;
                case 3: var request = await Read(9); requested = true; changed |= request[0] == 0; break;
                case 4:
                    var key = await Read(7);
                    keys.Add(((uint)Number(key, 3, 4), key[0] != 0));
                    if (keys.Count > 10) keys.RemoveAt(0);
                    Console.WriteLine($"AMT KVM key 0x{keys[^1].Key:x} {(keys[^1].Down ? "down" : "up")}");
                    changed = true;
                    break;
                case 5:
                    var pointer = await Read(5);
                    buttons = pointer[0]; x = Math.Min(Width - 1, Number(pointer, 1, 2)); y = Math.Min(Height - 1, Number(pointer, 3, 2));
                    Console.WriteLine($"AMT KVM pointer {x},{y} buttons {buttons}");
                    changed = true;
                    break;
                case 6: await Read(Number(await Read(7), 3, 4)); break;
                default: return;
            }
            if (!requested || !changed) continue;
            Draw();
            await stream.WriteAsync((byte[])[0, 0, 0, 1, 0, 0, 0, 0, .. Big(Width, 2), .. Big(Height, 2), 0, 0, 0, 0, .. pixels]);
            requested = changed = false;
        }
    }

    private void Draw()
    {
        Fill(0, 0, Width, Height, 0x1e3250);
        Fill(0, 0, Width, 12, 0x0071c5);
        for (int row = 0; row < keys.Count; row++)
        {
            string text = keys[row].Key.ToString("X");
            for (int i = 0; i < text.Length; i++)
            {
                string glyph = Glyphs[Convert.ToInt32(text[i].ToString(), 16)];
                for (int gy = 0; gy < 5; gy++)
                    for (int gx = 0; gx < 3; gx++)
                        if ((glyph[gy] - '0' & 4 >> gx) != 0) Fill(20 + i * 12 + gx * 3, 24 + row * 24 + gy * 3, 3, 3, keys[row].Down ? 0x40e040 : 0xa0a0a0);
            }
        }
        Fill(x - 3, y - 3, 7, 7, buttons != 0 ? 0xff0000 : 0xffffff);
    }

    private void Fill(int left, int top, int width, int height, int rgb)
    {
        for (int py = Math.Max(0, top); py < Math.Min(Height, top + height); py++)
            for (int px = Math.Max(0, left); px < Math.Min(Width, left + width); px++)
                BitConverter.GetBytes(rgb).CopyTo(pixels, (py * Width + px) * 4);
    }

    private Task<byte[]> Read(int count) => AmtFirmware.Read(stream, count);

    private static int Number(byte[] data, int at, int length) => Enumerable.Range(at, length).Aggregate(0, (value, i) => value << 8 | data[i]);

    private static byte[] Big(int value, int length) => Enumerable.Range(0, length).Select(i => (byte)(value >> 8 * (length - 1 - i))).ToArray();
}
