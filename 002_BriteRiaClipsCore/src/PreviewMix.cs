using NAudio.CoreAudioApi;
using NAudio.Wave;
using System.Runtime.InteropServices;

namespace BriteRia.Clips.Core;

/// <summary>
/// The editor's preview sound, played beside a muted picture: every audio
/// track of the clip decoded once to 48 kHz float stereo, the picked ones
/// summed as they are read, played through WASAPI in shared mode on the
/// default render device.
/// </summary>
public sealed class PreviewMix : IDisposable
{
    const int Rate = 48000;
    /// <summary>
    /// The buffer asked of WASAPI: sound handed over now is heard about
    /// this much later.
    /// </summary>
    const int LatencyMs = 60;

    readonly List<string> _titles;
    readonly Mixer _mixer;
    WasapiOut? _out;
    // The sound position at the last Play, Seek or Stop, and the device clock then.
    double _at, _clockAt;

    PreviewMix(List<string> titles, float[][] tracks)
    {
        _titles = titles;
        _mixer = new Mixer(tracks);
    }

    /// <summary>What the output reads: the picked tracks summed from the sound position.</summary>
    internal ISampleProvider Samples => _mixer;

    /// <summary>
    /// Decodes the clip's tracks. Null when there is nothing to play: no
    /// audio, or, beside the preview copy (not <paramref name="native"/>),
    /// which plays its first track itself, no track that can be picked.
    /// </summary>
    public static PreviewMix? Load(Settings s, string path, List<string> tracks, bool native)
    {
        if (tracks.Count == 0 || !native && AudioPick.Streams(tracks, AudioPick.FromSettings(s)) == null)
            return null;
        var pcm = new float[tracks.Count][];
        Parallel.For(0, tracks.Count, i => pcm[i] = Decode(s, path, i));
        return pcm.All(x => x.Length == 0) ? null : new PreviewMix(tracks, pcm);
    }

    static float[] Decode(Settings s, string path, int track)
    {
        // async with first_pts=0 pads a track that starts late with silence, so every track
        // lines up with the picture from 0.
        var r = Ff.Run(s.Ffmpeg, ["-hide_banner", "-loglevel", "error", "-i", path, "-map", $"0:a:{track}",
            "-af", $"aresample={Rate}:async=1:first_pts=0", "-ac", "2", "-f", "f32le", "pipe:1"], 120);
        if (r.ExitCode != 0)
            Log.Warn($"preview sound: track {track} not decoded rc={r.ExitCode}: {r.Stderr[^Math.Min(300, r.Stderr.Length)..]}");
        return MemoryMarshal.Cast<byte, float>(r.Stdout).ToArray();
    }

    /// <summary>Opens the output. False, logged, when it will not open.</summary>
    public bool Open()
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            var dev = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            _out = new WasapiOut(AudioTrack.Branded(dev), AudioClientShareMode.Shared, true, LatencyMs);
            _out.Init(_mixer.ToWaveProvider());
            return true;
        }
        catch (Exception e)
        {
            Log.Warn("preview sound not opened: " + e.Message);
            _out?.Dispose();
            _out = null;
            return false;
        }
    }

    /// <summary>Plays the picked tracks; null plays the first track, as an export with no pick does.</summary>
    public void Set(AudioPick? pick) => _mixer.Picked = AudioPick.Streams(_titles, pick)?.ToArray() ?? [0];

    public void Play(double t)
    {
        if (_out == null) return;
        Seek(t);
        _out.Play();
    }

    public void Seek(double t)
    {
        _mixer.Seek(t);
        _at = t;
        _clockAt = DeviceTime;
    }

    /// <summary>Stops and drops what is buffered; the sound position stays where it was.</summary>
    public void Stop()
    {
        _at = Time;
        _out?.Stop();
        _clockAt = 0;
    }

    /// <summary>How long sound handed over now takes to be heard, in seconds.</summary>
    public double Delay => LatencyMs / 1000.0;

    /// <summary>
    /// The sound position, in the terms of <see cref="Play"/> and
    /// <see cref="Seek"/>: where it was put, plus the device's playing
    /// time since.
    /// </summary>
    public double Time => _at + DeviceTime - _clockAt;

    // Seconds the device has played since Play; 0 while stopped.
    double DeviceTime => _out is { PlaybackState: PlaybackState.Playing } o
        ? o.GetPosition() / (double)o.OutputWaveFormat.AverageBytesPerSecond
        : 0;

    public void Dispose()
    {
        _out?.Dispose();
        _out = null;
    }

    /// <summary>
    /// Sums the picked tracks from the read position. Past a track's end
    /// it gives silence and keeps going, so the output does not stop and a
    /// seek back plays again.
    /// </summary>
    sealed class Mixer(float[][] tracks) : ISampleProvider
    {
        readonly object _gate = new();
        // interleaved samples, two per frame
        long _pos;
        int[] _picked = [0];

        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(Rate, 2);

        public int[] Picked
        {
            set { lock (_gate) _picked = value; }
        }

        public void Seek(double t)
        {
            lock (_gate) _pos = (long)Math.Round(Math.Max(0, t) * Rate) * 2;
        }

        public int Read(float[] buffer, int offset, int count)
        {
            lock (_gate)
            {
                Array.Clear(buffer, offset, count);
                foreach (int i in _picked)
                {
                    var src = tracks[i];
                    long n = Math.Clamp(src.Length - _pos, 0, count);
                    for (int k = 0; k < n; k++) buffer[offset + k] += src[_pos + k];
                }

                _pos += count;
            }

            return count;
        }
    }
}
