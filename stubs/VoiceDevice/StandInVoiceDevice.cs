// Stand-in for the Windows audio device (winmm waveIn/waveOut), used where that API is absent (Mono here): not part of the
// product. Its "microphone" is a 440 Hz test tone made in real time; its "speaker" plays nothing: what reaches it is dropped.
namespace VelteTix.Shared.Realtime;

internal sealed class StandInVoiceDevice : IVoiceDevice
{
    System.Threading.Timer? timer;
    long sample;
    public string Name => "stand-in, 440 Hz test tone (no Windows audio here)";
    public void Start(Action<byte[]> captured)
    {
        Stop();
        timer = new(_ => captured(Tone()), null, 0, VoiceDevice.ChunkMilliseconds);
    }
    public void Stop() { timer?.Dispose(); timer = null; }
    public void Play(byte[] pcm) { }
    public void Dispose() => Stop();
    byte[] Tone()
    {
        var pcm = new byte[VoiceDevice.ChunkBytes];
        for (int i = 0; i < pcm.Length; i += 2, sample++)
        {
            short value = (short)(Math.Sin(2 * Math.PI * 440 * sample / VoiceDevice.Rate) * 8000);
            pcm[i] = (byte)value;
            pcm[i + 1] = (byte)(value >> 8);
        }
        return pcm;
    }
}
