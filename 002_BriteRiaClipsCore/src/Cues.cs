namespace BriteRia.Clips.Core;

// Audio cues, played through WASAPI in shared mode on the default (or an
// overridden) render device.

/// Two fixed cues. If playback won't start, we log and say nothing.
public static class Cues
{
    const int Rate = 48000;
    /// <summary>
    /// Linear amplitude of each sine, well below full scale.
    /// </summary>
    const float Volume = 0.12f;

    public static void Accepted() => Play(AcceptedTone);
    public static void Saved() => Play(SavedTone);

    /// <summary>
    /// Read once at type load; the override is an exact device friendly name.
    /// </summary>
    static readonly string? DeviceOverride = Environment.GetEnvironmentVariable("WXPC_CUE_DEVICE");

    // clip accepted — high, fast; saved — two notes, warm, confirming.
    static readonly float[] AcceptedTone = Tones((880, 0.07));
    static readonly float[] SavedTone = Tones((660, 0.06), (990, 0.09));

    /// sine parts + trailing silence. 5 ms fades keep each part's start and
    /// end from clicking.
    static float[] Tones(params (double Hz, double Sec)[] parts)
    {
        var v = new List<float>();
        foreach (var (hz, sec) in parts)
        {
            // At 48 kHz the fade is 240 samples; the 0.07 s accepted tone is 3360 samples.
            int n = (int)(Rate * sec), fade = 5 * Rate / 1000;
            for (int i = 0; i < n; i++)
            {
                // Ramps 0 to 1 over the first 240 samples and back over the last 240; a part under
                // 480 samples never reaches full volume.
                double env = Math.Min(1, (double)Math.Min(i, n - 1 - i) / fade);
                v.Add((float)(Volume * env * Math.Sin(2 * Math.PI * hz * i / Rate)));
            }
        }
        // 300 ms of silence after the tone.
        v.AddRange(new float[Rate * 300 / 1000]);
        // Interleaved stereo, left then right per frame, so the array is twice the mono length.
        return [.. v.SelectMany(x => new[] { x, x })]; // both channels carry the same mono shape
    }

    static void Play(float[] samples)
    {
        new Thread(Bg.Guard(() =>
        {
            try
            {
                using var enumerator = new NAudio.CoreAudioApi.MMDeviceEnumerator();
                // An unknown or empty override falls back to the default multimedia render device.
                var dev = DeviceOverride is { Length: > 0 } want
                    ? enumerator.EnumerateAudioEndPoints(NAudio.CoreAudioApi.DataFlow.Render,
                        NAudio.CoreAudioApi.DeviceState.Active).FirstOrDefault(d => d.FriendlyName == want)
                    : null;
                dev ??= enumerator.GetDefaultAudioEndpoint(
                    NAudio.CoreAudioApi.DataFlow.Render, NAudio.CoreAudioApi.Role.Multimedia);
                var provider = new NAudio.Wave.BufferedWaveProvider(
                    NAudio.Wave.WaveFormat.CreateIeeeFloatWaveFormat(Rate, 2))
                {
                    BufferDuration = TimeSpan.FromSeconds(2),
                    ReadFully = true,
                };
                // Four bytes per float sample.
                var buf = new byte[samples.Length * 4];
                Buffer.BlockCopy(samples, 0, buf, 0, buf.Length);
                using var outp = new NAudio.Wave.WasapiOut(
                    AudioTrack.Branded(dev), NAudio.CoreAudioApi.AudioClientShareMode.Shared,
                    true, 40);
                outp.Init(provider);
                outp.Play();
                provider.AddSamples(buf, 0, buf.Length);
                // Playback time plus 200 ms, e.g. the accepted cue: 35520 floats give 370 ms, so
                // 570 ms.
                Thread.Sleep(samples.Length * 1000 / (Rate * 2) + 200);
                outp.Stop();
            }
            catch (Exception e) { Log.Warn("cue not played: " + e.Message); }
        }))
        { IsBackground = true, Name = "cue" }.Start();
    }
}
