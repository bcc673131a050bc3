using NAudio.CoreAudioApi;
using NAudio.Wave;
using System.Diagnostics;
using System.IO.Pipes;
using System.Threading;

namespace BriteRia.Clips.Core;

/// Captures one source and hands the raw PCM to ffmpeg.
public sealed partial class AudioTrack : IDisposable
{
	public string Key { get; }
	public string Source { get; }
	public int Rate { get; }
	public int Channels { get; }
	public string SampleFormat { get; }
	public string PipePath { get; private set; } = "";
	const double DriftS = 0.15;          // ahead of the clock by more than this, sound is dropped
	const int BacklogS = 10;             // ffmpeg should never have this much sound waiting
	const double StampDelay = 0.037;

	readonly object _gate = new();
	List<byte[]> _queue = [];
	readonly IWaveIn _cap;
	long _queued;                // bytes
	bool _overflowLogged;
	long _sent;                  // frames handed over
	long _startTicks;
	double _lastCb;
	NamedPipeServerStream? _pipe;
	volatile bool _running;
	readonly int _blockAlign;    // bytes per frame
	public long Padded;
	public long Dropped;

	public const string Mix = "Mix";
	public const string Game = "Game";
	public const string System = "System";
	public const string Mic = "Mic";

	AudioTrack(string key, string source, IWaveIn cap)
	{
		Key = key; Source = source; _cap = cap;
		Rate = cap.WaveFormat.SampleRate;
		Channels = cap.WaveFormat.Channels;
		_blockAlign = cap.WaveFormat.BlockAlign;
		bool fp = cap.WaveFormat.Encoding == WaveFormatEncoding.IeeeFloat ||
			(cap.WaveFormat is WaveFormatExtensible x && x.SubFormat == NAudio.Dmo.AudioMediaSubtypes.MEDIASUBTYPE_IEEE_FLOAT);
		// Float formats map to f32le. Bit depths other than 16 and 24 are passed on as s32le.
		SampleFormat = fp ? "f32le" : cap.WaveFormat.BitsPerSample switch { 16 => "s16le", 24 => "s24le", _ => "s32le" };
		_cap.DataAvailable += OnData;
	}

	/// The render endpoint by name if one is given, else the default one.
	public static AudioTrack DeviceLoopback(string key, string? deviceName)
	{
		var dev = FindDevice(DataFlow.Render, deviceName) ?? Default(DataFlow.Render);
		// the session is named before the capture is created
		return new AudioTrack(key, dev.FriendlyName, new WasapiLoopbackCapture(Branded(dev)));
	}

	/// One process's own sound. With <paramref name="include"/> false this is everything
	/// else but that process.
	public static AudioTrack Process(string key, int pid, bool include) => new(key, $"{(include ? "process" : "all but process")} {pid}",
		new ProcessLoopbackCapture(pid, include));

	public static AudioTrack Microphone(string? deviceName)
	{
		var dev = FindDevice(DataFlow.Capture, deviceName) ?? Default(DataFlow.Capture);
		return new AudioTrack(Mic, dev.FriendlyName,
			new WasapiCapture(Branded(dev)) { ShareMode = AudioClientShareMode.Shared });
	}

	/// Names the device's audio session after this program and gives it the program's icon.
	internal static MMDevice Branded(MMDevice dev)
	{
		try
		{
			var ac = dev.AudioSessionManager.AudioSessionControl;
			ac.DisplayName = AppName;
			// ",0" selects the first icon in the exe.
			if (ExePath != null) ac.IconPath = ExePath + ",0";
		}
		catch (Exception e) { Log.Warn("audio session not named: " + e.Message); }
		return dev;
	}

	static MMDevice? FindDevice(DataFlow flow, string? name)
	{
		// No name means the default device. A name with no active match also falls back to it.
		if (string.IsNullOrEmpty(name)) return null;
		using var en = new MMDeviceEnumerator();
		// If several devices share a friendly name, the first is taken.
		return en.EnumerateAudioEndPoints(flow, DeviceState.Active).FirstOrDefault(d => d.FriendlyName == name);
	}

	static MMDevice Default(DataFlow flow)
	{
		using var en = new MMDeviceEnumerator();
		// Playback uses the multimedia default, and microphones the communications default.
		return en.GetDefaultAudioEndpoint(flow, flow == DataFlow.Render ? Role.Multimedia : Role.Communications);
	}

	private static readonly string? ExePath = Environment.ProcessPath;

	/// The name the audio service shows for this exe: its product name, or a fallback
	static readonly string AppName = (ExePath != null ? FileVersionInfo.GetVersionInfo(ExePath).ProductName : null) is { Length: > 0 } n ? n : "BriteRia Clips";

	public static List<string> Devices(bool capture = false)
	{
		using var en = new MMDeviceEnumerator();
		return en.EnumerateAudioEndPoints(capture ? DataFlow.Capture : DataFlow.Render, DeviceState.Active)
			.Select(d => d.FriendlyName).ToList();
	}

	public void CreatePipe(string name)
	{
		// The pipe has one instance with 1 MiB buffers, written only from this side.
		_pipe = new NamedPipeServerStream(name, PipeDirection.Out, 1, PipeTransmissionMode.Byte,
			PipeOptions.None, 1 << 20, 1 << 20);
		PipePath = @"\\.\pipe\" + name;
	}

	public void Start(long startTicks)
	{
		// Counters are reset, so frame 0 lines up with the given start ticks on every start.
		_sent = 0;
		_startTicks = startTicks;
		_running = true;
		_lastCb = 0;
		_cap.StartRecording();
		new Thread(Bg.Guard(Writer)) { IsBackground = true, Name = "audio-" + Key, Priority = ThreadPriority.AboveNormal }.Start();
	}

	double Clock => (Stopwatch.GetTimestamp() - _startTicks) / (double)Stopwatch.Frequency;
	long Want() => (long)(Clock * Rate);

	void OnData(object? sender, WaveInEventArgs e)
	{
		if (e.BytesRecorded == 0) return;
		int frames = e.BytesRecorded / _blockAlign;
		// Copied, because the chunk stays in the queue after this callback returns.
		var chunk = e.Buffer.AsSpan(0, e.BytesRecorded).ToArray();
		lock (_gate)
		{
			// Checked under the gate, so nothing is queued once _running is false.
			if (!_running) return;
			// ffmpeg not taking it means the sound piles up. Holding on alone then would grow the
			// queue without end and play sound long after it happened; throw the newest away instead.
			if (_queued > (long)Rate * _blockAlign * BacklogS) { Dropped += frames; if (!_overflowLogged) { _overflowLogged = true; Log.Warn("audio " + Key + ": ffmpeg isn't taking the sound, dropping it"); } return; }
			// Stamped at when these samples were captured, so a late read doesn't sound late.
			// Signed: a capture QPC stamp can land a hair behind this Clock origin.
			if (e is StampedWaveInEventArgs st && st.Qpc100ns > 0)
			{
				// Frames owed by the capture stamp, less a fixed 37 ms delay, measured from the
				// Start origin.
				long want = (long)((st.Qpc100ns / 1e7 - (double)_startTicks / Stopwatch.Frequency - StampDelay) * Rate);
				long gap = want - _sent;
				// The tolerance is Rate/200, which is 240 frames (5 ms) at 48 kHz. A larger
				// shortfall is filled with zeroed frames.
				if (gap > Rate / 200) { Enqueue(new byte[gap * _blockAlign]); _sent += gap; }   // genuinely quiet
				else if (gap < -Rate / 200)                                                             // a burst the clock isn't owed: drop the oldest instead
				{
					// At most the whole chunk is cut. If nothing remains, nothing is queued.
					long cut = Math.Min(frames, -gap);
					chunk = chunk[(int)(cut * _blockAlign)..];
					frames -= (int)cut; Dropped += cut; if (frames <= 0) return;
				}
				Enqueue(chunk); _sent += frames; _lastCb = Clock;
				return;
			}
			// With no stamp, sound is dropped once it runs more than DriftS ahead of the clock,
			// which is 7200 frames at 48 kHz.
			if (_sent - Want() > Rate * DriftS) { Dropped += frames; _lastCb = Clock; return; }  // never early
			Enqueue(chunk);
			_sent += frames;
			_lastCb = Clock;
		}
	}

	void Enqueue(byte[] chunk) { _queue.Add(chunk); _queued += chunk.Length; }

	public void Dispose()
	{
		// Stops first, then releases the capture, then the pipe. A pipe error on close is ignored.
		Stop();
		_cap.Dispose();
		try { _pipe?.Dispose(); } catch (IOException) { }
	}
}

/// A capture buffer that remembers when its first sound arrived (100 ns, QPC).
public sealed class StampedWaveInEventArgs(byte[] buffer, int bytes, long qpc100ns) : WaveInEventArgs(buffer, bytes)
{
	public long Qpc100ns { get; } = qpc100ns;
}
