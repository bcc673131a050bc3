/*
 * Finds kill events in a recorded video and cuts them into library clips. Scan probes the file and
 * crops the detector's region. It streams grayscale raw frames from ffmpeg, either only keyframes
 * when they are dense enough or a fixed 10 per second. Each frame feeds the detector and
 * KillTracker, and pending caption reads are judged against that same frame. Once the stream ends,
 * events are pruned through DropRejected and trimmed to the duration. Export then writes one clip
 * per event Scan returned, and BatchSession names the session for a group of files.
 */
using OpenCvSharp;
using System.Text;

namespace BriteRia.Clips.Core;

public static class Analyzer
{
	/// <summary>
	/// Sampling rate when not keyframes-only; also the minimum keyframe count Dense needs, and
	/// progress is reported every this many frames.
	/// </summary>
	const int Fps = 10;
	/// <summary>
	/// Largest allowed gap in seconds between keyframes at the 95th percentile.
	/// </summary>
	const double KeyMaxGap = 0.5;

	public static List<double> KeyframeTimes(string ffprobe, string path)
	{
		// ffprobe prints one "time,flags" CSV line per packet of the first video stream.
		var r = Ff.Run(ffprobe,
			["-v", "error", "-select_streams", "v:0", "-show_entries", "packet=pts_time,flags",
			"-of", "csv=p=0", path]);
		var times = new List<double>();
		foreach (var line in Encoding.UTF8.GetString(r.Stdout).Split('\n'))
		{
			var f = line.Trim().Split(',', 2);
			// A packet is a keyframe when its flags contain K, so "12.5,K_" adds 12.5; lines whose
			// time won't parse in invariant culture are skipped.
			if (f.Length == 2 && f[1].Contains('K') && double.TryParse(f[0], System.Globalization.NumberStyles.Float,
				System.Globalization.CultureInfo.InvariantCulture, out var t))
				times.Add(t);
		}
		// Ascending order is relied on by Dense's gap math, by Scan indexing it by frame count and
		// by Export's LastOrDefault.
		times.Sort();
		return times;
	}

	static bool Dense(List<double> times, double dur)
	{
		// True only with at least 10 keyframes and a positive duration, a 95th-percentile gap of
		// 0.5 s or less, and a span above 90% of the duration. With 100 keyframes there are 99
		// sorted gaps, and index (int)(99*0.95)=94 is tested.
		if (times.Count < Fps || dur <= 0) return false;
		var gaps = times.Zip(times.Skip(1), (a, b) => b - a).OrderBy(g => g).ToList();
		return gaps[(int)(gaps.Count * 0.95)] <= KeyMaxGap && times[^1] - times[0] > dur * 0.9;
	}


	/// Reads the video's kill region from ffmpeg frame by frame, cancellable between frames.
	public static List<KillEvent> Scan(Settings s, IDetectionSource source, string path,
		Action<double, int> onProgress, Func<bool> shouldStop, Action<int>? assists = null, bool lowPriority = false)
	{
		var info = Ff.Probe(s.Ffprobe, path);
		int w = info.Width, h = info.Height;
		double dur = info.Duration;
		// A zero width is treated as a file with no video.
		if (w == 0) throw new InvalidDataException(Loc.T("error.no_video"));
		var profile = source.Get(w, h)
			?? throw new DetectionUnavailableException(source.LastError);
		var det = profile.Kill;
		var (rx, ry, rw, rh) = Detector.RoiRect(det.Roi, w, h);
		// The crop is rounded down to even sizes, so 301x157 becomes 300x156; pixels below depends
		// on these values.
		rw -= rw % 2; rh -= rh % 2;
		var filter = $"crop={rw}:{rh}:{rx}:{ry},format=gray";

		var keyTimes = KeyframeTimes(s.Ffprobe, path);
		bool keysOnly = Dense(keyTimes, dur);
		var args = new List<string> { "-hide_banner", "-loglevel", "error", "-hwaccel", "d3d11va" };
		if (keysOnly)
			args.AddRange(["-skip_frame", "nokey", "-i", path, "-vf", filter, "-fps_mode", "passthrough"]);
		else
			args.AddRange(["-i", path, "-vf", $"fps={Fps},{filter}"]);
		args.AddRange(["-f", "rawvideo", "-an", "pipe:1"]);

		Log.Info($"analyze {Path.GetFileName(path)}: " +
			(keysOnly ? $"keyframes only ({keyTimes.Count})" : $"every frame, {Fps}/s"));

		using var ff = Ff.Start(s.Ffmpeg, args, stdout: true);
		if (lowPriority)
		{
			// Failing to lower the priority is ignored; the scan runs anyway.
			try { ff.PriorityClass = System.Diagnostics.ProcessPriorityClass.Idle; }
			catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception) { }
		}
		var detector = profile.NewDetector(det, s, h);
		var tracker = new KillTracker(det.ClipBefore ?? s.BeforeS, det.ClipAfter ?? s.AfterS, s.MergeGapS, det.ConfirmFrames);
		var events = new List<KillEvent>();
		var caption = Weapons.Available ? KillCaption.For(det, SystemInfo.GameLanguage()) : null;
		// reads still owed to events whose read window is open
		var pending = new List<(KillRead Read, Rect Band, double Start, int Waited, int Earlier)>();
		int sawKills = 0;
		int pixels = rw * rh;
		int framesDone = 0;
		var stream = ff.StandardOutput.BaseStream;
		// Gray is one byte per pixel, so a frame is exactly rw*rh bytes; the buffer is reused for
		// every frame.
		var buf = new byte[pixels];
		try
		{
			while (!shouldStop())
			{
				int got = 0;
				// A pipe read may return less than asked, so reads repeat until a whole frame is
				// in.
				while (got < pixels)
				{
					int n = stream.Read(buf, got, pixels - got);
					if (n <= 0) break;
					got += n;
				}
				if (got < pixels) break;                     // EOS, or ffmpeg was killed
				// Keyframe times are made relative to the first keyframe, and indexes past the
				// list clamp to the last one; otherwise frame 25 gives 25/10 = 2.5 s.
				double time = keysOnly ? (framesDone < keyTimes.Count ? keyTimes[framesDone] : keyTimes[^1]) - keyTimes[0] : framesDone / (double)Fps;
				using var gray = Mat.FromPixelData(rh, rw, MatType.CV_8UC1, buf);
				var f = detector.Detect(gray);
				events.AddRange(tracker.Feed(time, f.Count, f.Hits));

				if (caption != null)
				{
					// new kills get a read station right away; open reads are inspected while
					// the frame is still in hand, so the pass never reads back old pixels
					if (tracker.Current is { Kills: var k } && k > sawKills && KillCaption.Band(f.Hits, 0, 0, rw, rh) is { } band)
					{
						for (int n = sawKills; n < k; n++)
						{
							var kr = new KillRead();
							lock (tracker.Current.Reads)
							{
								while (tracker.Current.Reads.Count < n) tracker.Current.Reads.Add(new KillRead());
								tracker.Current.Reads.Add(kr);
							}
							// Earlier counts the hits before this kill. With 3 hits, k=5 and n=3, it
							// is 3-(5-3)=1, floored at 0.
							pending.Add((kr, band, time, 0, Math.Max(0, f.Count - (k - n))));
						}
					}
					// Falls back to 0 when no event is open, so the next event's kills start from
					// 0.
					sawKills = tracker.Current?.Kills ?? 0;

					// Walks backwards so RemoveAt doesn't shift entries not yet visited.
					for (int i = pending.Count - 1; i >= 0; i--)
					{
						var rd = pending[i];
						if (time < rd.Start + KillCaption.ReadAfter[rd.Waited]) continue;  // the next station isn't even due yet
						using var crop = new Mat(gray, rd.Band);
						var v = KillCaption.Decide(caption.Judge(caption.ReadLines(crop, h), rd.Earlier), rd.Waited);
						if (v == KillCaption.Verdict.Unknown)
						{
							// An undecided read moves to its next station, due at Start +
							// ReadAfter[Waited+1].
							pending[i] = (rd.Read, rd.Band, rd.Start, rd.Waited + 1, rd.Earlier);
							continue;
						}
						rd.Read.Rejected = v == KillCaption.Verdict.Reject;
						pending.RemoveAt(i);
					}
				}

				framesDone++;
				// The event count includes the one still open.
				if (framesDone % Fps == 0) onProgress(dur > 0 ? Math.Min(1, time / dur) : 0, events.Count + (tracker.Current != null ? 1 : 0));
			}
		}
		finally
		{
			// Runs even on an early stop, ending ffmpeg and its child processes.
			try { ff.Kill(true); } catch (InvalidOperationException) { }
		}
		// Closes out any event still open at end of stream.
		events.AddRange(tracker.Flush());

		var gap = KillTracker.Gap(det.ClipBefore ?? s.BeforeS, det.ClipAfter ?? s.AfterS, s.MergeGapS);
		int assistCount = 0;
		events = events
			.SelectMany<KillEvent, KillEvent>(e =>
			{
				lock (e.Reads) foreach (var rd in e.Reads) rd.Checked.Set();   // the inspection window has closed
				int dropped = e.DropRejected(0, s.RecordAssists);
				assistCount += dropped;
				// An event stays whole when nothing was dropped or assists are kept; otherwise it
				// vanishes if no kills remain, or is split by gap.
				if (dropped == 0 || s.RecordAssists) return new[] { e };
				Log.Info($"analyze: assist dropped near {e.Start:F1}s");
				return e.Kills == 0 ? new List<KillEvent>() : e.Split(gap);
			})
			.ToList();
		foreach (var e in events)
			e.End = dur > 0 ? Math.Min(e.End, dur) : e.End;   // a kill near the end keeps what's there
		// Assists are reported only for a finished scan.
		if (!shouldStop()) assists?.Invoke(assistCount);
		return events;
	}

	public static string BatchSession(IReadOnlyList<string> paths)
	{
		// Needs at least one path.
		string src = paths[0];
		// One file gives its name; files all in one folder give that folder's name; otherwise the
		// first name plus a count, e.g. "match +2" for three.
		string title = paths.Count == 1 ? Path.GetFileNameWithoutExtension(src)
			: paths.Select(Path.GetDirectoryName).Distinct(StringComparer.OrdinalIgnoreCase).Count() == 1
				? Path.GetFileName(Path.GetDirectoryName(src)) is {Length: > 0} d ? d : Path.GetFileNameWithoutExtension(src)
				: $"{Path.GetFileNameWithoutExtension(src)} +{paths.Count - 1}";
		return Library.NewSessionId("Анализ") + " " + (title.Length > 40 ? title[..40] : title);
	}

	/// Cuts one clip per event from the source and adds it to the library.
	/// <returns>How many clips were written</returns>
	public static int Export(Settings s, IDetectionSource source, Library lib, string path, List<KillEvent> events,
		string session, Action<int, int> onProgress, Func<bool> shouldStop)
	{
		int added = 0;
		var info = Ff.Probe(s.Ffprobe, path);
		var profile = source.Get(info.Width, info.Height);
		string baseName = Path.GetFileNameWithoutExtension(path);
		// The source name is capped at 30 characters to keep clip file names short.
		if (baseName.Length > 30) baseName = baseName[..30];
		// A stream-copied cut starts at the keyframe at or before the event's start, so the kill
		// offsets are measured from there.
		var keys = ClipTools.CutCopies(s) ? KeyframeTimes(s.Ffprobe, path) : null;
		for (int i = 0; i < events.Count; i++)
		{
			if (shouldStop()) break;
			var e = events[i];
			// the slot's own name with the source's name and the event's number spliced in
			string dest = lib.NewPath(e.Tag, session);
			dest = Path.Combine(Path.GetDirectoryName(dest)!,
				$"{Path.GetFileNameWithoutExtension(dest)}_{baseName}_{i + 1:D3}.mp4");
			// The greatest keyframe at or before the start, else the start itself: with keys 10,
			// 20, 30 and a start of 27 this gives 20, so a kill at 28 is stored as 8.
			double from = keys?.LastOrDefault(k => k <= e.Start, e.Start) ?? e.Start;
			// A failed cut is skipped but still counts toward progress.
			if (ClipTools.CutFromFile(s, path, e.Start, e.End, dest))
			{
				lib.Add(s, dest, e.Tag, e.Kills, "file",
					e.KillTimes.Select(k => k - from).ToList(), new ClipTools.Made(Compressed: s.ClipFormat != "original", Watermarked: s.MarkClips),
					session, profile == null ? null : Weapons.ReadKills(s, profile, path, e.KillTimes),
					assists: e.AssistTimes.Count);
				added++;
			}
			onProgress(i + 1, events.Count);
		}
		return added;
	}
}

/// <summary>
/// Raised by Scan when the detection source has no profile for the video's size, carrying the
/// source's last error.
/// </summary>
public sealed class DetectionUnavailableException(string why) : Exception(why);
