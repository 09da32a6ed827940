namespace VelteTix.Viewer;

/// <summary>
/// Intel AMT IDE redirection: an "IDER" redirection session in which the firmware sends ATAPI packet commands
/// (COMMAND_WRITTEN) and the Viewer answers them from the local image, read-only: floppy is the master device, CD the slave.
/// </summary>
sealed class AmtStorage(string imagePath, bool floppy)
{
    private const int MaximumTransfer = 0xffff;
    private readonly int sector = floppy ? 512 : 2048;
    private Stream? stream;
    private FileStream? image;
    private Task? serving;
    private long served;
    private volatile bool closing;

    public event Action<string>? Status;
    public event Action<long>? Progress;

    public async Task ConnectAsync(string host, int port, string fingerprint, string user, string password)
    {
        if (!File.Exists(imagePath)) throw new FileNotFoundException("Select an existing boot image first.");
        image = new FileStream(imagePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        // These checks run before contacting the firmware. An empty image would otherwise report
        // -1 as the last block.
        if (image.Length == 0 || image.Length % sector != 0)
            throw new InvalidDataException(floppy ? "A disk image must consist of whole 512-byte sectors." : "An ISO image must consist of whole 2048-byte sectors.");
        stream = await AmtWire.RedirectAsync(host, port, fingerprint, user, password, "IDER");
        await AmtWire.WriteAsync(stream, [0x40, 0, 0, 0, 0, 0, 0, 0, 0x10, 0x27, 0x10, 0x27, 0xb8, 0x0b, 1, 0, 0, 0]);
        var reply = await AmtWire.ReadExactAsync(stream, 8);
        if (reply[0] != 0x41 || reply[1] != 0) throw new IOException("The firmware refused the image redirection.");
        Status?.Invoke(floppy ? "Disk image attached as the firmware's floppy drive, read-only." : "ISO image attached as the firmware's CD drive, read-only.");
        serving = Task.Run(ServeAsync);
    }

    public async Task DisposeAsync()
    {
        // closing is set first, so the error the serve loop hits on the disposed stream is not
        // reported.
        closing = true;
        stream?.Dispose();
        // The serve loop is awaited before the image is closed, so no read runs on a disposed
        // file.
        if (serving is not null) try { await serving; } catch { }
        image?.Dispose();
    }

    private async Task ServeAsync()
    {
        var session = stream!;
        try
        {
            while (true)
            {
                var head = await AmtWire.ReadExactAsync(session, 8);
                switch (head[0])
                {
                    // Echoed back unchanged.
                    case 0x4b: await AmtWire.WriteAsync(session, head); break;
                    case 0x42: if (!closing) Status?.Invoke("The firmware ended the image redirection."); return;
                    case 0x50: await CommandAsync(session, head, await AmtWire.ReadExactAsync(session, 20)); break;
                    default: throw new InvalidDataException("The firmware sent an unknown image-redirection message.");
                }
            }
        }
        catch (Exception error) { if (!closing) Status?.Invoke(error.Message); }
    }

    private async Task CommandAsync(Stream session, byte[] head, byte[] command)
    {
        var cdb = command.Skip(8).ToArray();
        // Bit 0x10 of byte 6 selects the device. Commands for the device this image does not back
        // get sense 2, 0x3a.
        if ((command[6] & 0x10) == 0 != floppy) { await EndAsync(session, head, 2, 0x3a); return; }
        long blocks = image!.Length / sector;
        switch (cdb[0])
        {
            case 0x00: await EndAsync(session, head, 0, 0); break;
            // Last block address, then block size, both big-endian, e.g. 2880 floppy sectors
            // report 2879 and 512.
            case 0x25: await DataAsync(session, head, [.. Big(blocks - 1), .. Big(sector)]); break;
            case 0x28:
                // The cast to uint keeps a block address with the top bit set positive.
                long first = (uint)(cdb[2] << 24 | cdb[3] << 16 | cdb[4] << 8 | cdb[5]);
                int count = cdb[7] << 8 | cdb[8];
                if (first + count > blocks) { await EndAsync(session, head, 5, 0x21); break; }
                // DataAsync writes the length in two bytes. So one read is at most 31 CD sectors
                // (63488 bytes) or 127 floppy sectors (65024).
                if ((long)count * sector > MaximumTransfer) { await EndAsync(session, head, 5, 0x24); break; }
                var data = new byte[count * sector];
                image.Position = first * sector;
                for (int done = 0; done < data.Length;) done += await image.ReadAsync(data, done, data.Length - done);
                await DataAsync(session, head, data);
                served += data.Length;
                Progress?.Invoke(served);
                break;
            default: await EndAsync(session, head, 5, 0x20); break;
        }
    }

    private static Task EndAsync(Stream session, byte[] head, byte sense, byte asc) =>
        AmtWire.WriteAsync(session, [0x51, 0, 0, 2, .. head.Skip(4).Take(4), 0, 0, 0, 0, .. new byte[16], sense, asc, 0]);

    private static Task DataAsync(Stream session, byte[] head, byte[] data) =>
        AmtWire.WriteAsync(session, [0x54, 0, 0, 2, .. head.Skip(4).Take(4), 0, (byte)data.Length, (byte)(data.Length >> 8), 0, .. new byte[16], 0, 0, 0, 0, 0, 0, .. data]);

    private static byte[] Big(long value) => [(byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value];
}
