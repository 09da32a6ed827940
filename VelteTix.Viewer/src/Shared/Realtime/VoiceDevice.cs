using System.ComponentModel;
using System.Runtime.InteropServices;
using VelteTix.Shared.Localization;

namespace VelteTix.Shared.Realtime;

internal interface IVoiceDevice : IDisposable
{
    string Name { get; }
    void Start(Action<byte[]> captured);
    void Stop();
    void Play(byte[] pcm);
}

/// <summary>16 kHz 16-bit mono PCM through the Windows audio API (winmm), polled every 20 ms.</summary>
internal sealed class VoiceDevice : IVoiceDevice
{
    internal const int Rate = 16000, ChunkMilliseconds = 100, ChunkBytes = Rate * 2 * ChunkMilliseconds / 1000;

    internal static IVoiceDevice Open()
    {
        try { return new VoiceDevice(); }
        catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException) { return new StandInVoiceDevice(); }
    }

    [StructLayout(LayoutKind.Sequential)] struct WaveFormat { public short Tag, Channels; public int SamplesPerSecond, BytesPerSecond; public short Align, Bits, Extra; }
    [StructLayout(LayoutKind.Sequential)] struct WaveHeader { public nint Data; public int Length, Recorded; public nint User; public int Flags, Loops; public nint Next, Reserved; }
    [DllImport("winmm.dll")] static extern int waveInOpen(out nint device, int id, ref WaveFormat format, nint callback, nint instance, int flags);
    [DllImport("winmm.dll")] static extern int waveInPrepareHeader(nint device, nint header, int size);
    [DllImport("winmm.dll")] static extern int waveInUnprepareHeader(nint device, nint header, int size);
    [DllImport("winmm.dll")] static extern int waveInAddBuffer(nint device, nint header, int size);
    [DllImport("winmm.dll")] static extern int waveInStart(nint device);
    [DllImport("winmm.dll")] static extern int waveInReset(nint device);
    [DllImport("winmm.dll")] static extern int waveInClose(nint device);
    [DllImport("winmm.dll")] static extern int waveOutOpen(out nint device, int id, ref WaveFormat format, nint callback, nint instance, int flags);
    [DllImport("winmm.dll")] static extern int waveOutPrepareHeader(nint device, nint header, int size);
    [DllImport("winmm.dll")] static extern int waveOutUnprepareHeader(nint device, nint header, int size);
    [DllImport("winmm.dll")] static extern int waveOutWrite(nint device, nint header, int size);
    [DllImport("winmm.dll")] static extern int waveOutReset(nint device);
    [DllImport("winmm.dll")] static extern int waveOutClose(nint device);

    static readonly int HeaderSize = Marshal.SizeOf(typeof(WaveHeader)), FlagsAt = (int)Marshal.OffsetOf(typeof(WaveHeader), "Flags"),
        RecordedAt = (int)Marshal.OffsetOf(typeof(WaveHeader), "Recorded");
    readonly nint input, output;
    readonly nint[] buffers = new nint[4];
    readonly List<nint> playing = [];
    Thread? poll;
    volatile bool capturing;

    VoiceDevice()
    {
        var format = new WaveFormat { Tag = 1, Channels = 1, SamplesPerSecond = Rate, BytesPerSecond = Rate * 2, Align = 2, Bits = 16 };
        Check(waveOutOpen(out output, -1, ref format, 0, 0, 0));
        int opened = waveInOpen(out input, -1, ref format, 0, 0, 0);
        if (opened != 0) { waveOutClose(output); Check(opened); }
    }

    public string Name => "Windows audio (default microphone and speakers)";

    public void Start(Action<byte[]> captured)
    {
        if (capturing) return;
        for (int i = 0; i < buffers.Length; i++)
        {
            buffers[i] = Header(ChunkBytes);
            Check(waveInPrepareHeader(input, buffers[i], HeaderSize));
            Check(waveInAddBuffer(input, buffers[i], HeaderSize));
        }
        Check(waveInStart(input));
        capturing = true;
        poll = new Thread(() =>
        {
            while (capturing)
            {
                foreach (nint header in buffers)
                    if ((Marshal.ReadInt32(header, FlagsAt) & 1) != 0 && capturing)
                    {
                        var pcm = new byte[Marshal.ReadInt32(header, RecordedAt)];
                        Marshal.Copy(Marshal.ReadIntPtr(header), pcm, 0, pcm.Length);
                        waveInUnprepareHeader(input, header, HeaderSize);
                        Marshal.WriteInt32(header, FlagsAt, 0);
                        waveInPrepareHeader(input, header, HeaderSize);
                        waveInAddBuffer(input, header, HeaderSize);
                        if (pcm.Length > 0) captured(pcm);
                    }
                Reap(false);
                Thread.Sleep(20);
            }
        }) { IsBackground = true };
        poll.Start();
    }

    public void Stop()
    {
        if (!capturing) return;
        capturing = false;
        poll?.Join();
        waveInReset(input);
        foreach (nint header in buffers) { waveInUnprepareHeader(input, header, HeaderSize); Marshal.FreeHGlobal(header); }
    }

    public void Play(byte[] pcm)
    {
        nint header = Header(pcm.Length);
        Marshal.Copy(pcm, 0, Marshal.ReadIntPtr(header), pcm.Length);
        lock (playing)
        {
            Check(waveOutPrepareHeader(output, header, HeaderSize));
            Check(waveOutWrite(output, header, HeaderSize));
            playing.Add(header);
        }
        if (!capturing) Reap(false);
    }

    public void Dispose()
    {
        Stop();
        waveOutReset(output);
        Reap(true);
        waveInClose(input);
        waveOutClose(output);
    }

    void Reap(bool all)
    {
        lock (playing)
            playing.RemoveAll(header =>
            {
                if (!all && (Marshal.ReadInt32(header, FlagsAt) & 1) == 0) return false;
                waveOutUnprepareHeader(output, header, HeaderSize);
                Marshal.FreeHGlobal(header);
                return true;
            });
    }

    static nint Header(int length)
    {
        nint block = Marshal.AllocHGlobal(HeaderSize + length);
        Marshal.StructureToPtr(new WaveHeader { Data = block + HeaderSize, Length = length }, block, false);
        return block;
    }

    static void Check(int result)
    {
        if (result != 0) throw new Win32Exception(UiText.F("The audio device refused the request (winmm error {0}).", result));
    }
}
