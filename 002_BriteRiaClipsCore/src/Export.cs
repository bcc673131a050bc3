using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace BriteRia.Clips.Core;

/// <summary>
/// Renditions for sharing and exports. Platform codecs and bitrate limits are encoded instead of
/// guessed by the user. Size-capped uploads are first encoded at guessed rates, then re-encoded at
/// lower rates if the actual output overshoots, because VBR rate control can land anywhere.
/// </summary>
public static class Export
{
    /// <summary>MF H.264 encoders can refuse exotic sizes; round sides to even numbers.</summary>
    private static int Even(double v) => Math.Max(2, (int)Math.Round(v / 2) * 2);

    /// <summary>Centre crop that converts any capture to 9:16 without stretching.</summary>
    public static (int W, int H, int X, int Y) VerticalCrop(int w, int h)
    {
        // Width comes from the height and height from the width, and the Min keeps one side at its
        // native size. A 1920x1080 capture gives 608x1080 at x=656, y=0.
        int width = Math.Min(w, Even(h * 9.0 / 16));
        int height = Math.Min(h, Even(w * 16.0 / 9));
        return (width, height, (w - width) / 2, (h - height) / 2);
    }

    public readonly record struct Kind(int LimitMb, bool Vertical)
    {
        /// <summary>
        /// Empty for an uncapped landscape export; a 25 MB vertical export gives "_9x16_25MB".
        /// </summary>
        public string Suffix => (Vertical ? "_9x16" : "") + (LimitMb > 0 ? $"_{LimitMb}MB" : "");
    }

    public static readonly int[] Limits = [10, 25, 50];

    /// <summary>The MONEY HUD in source pixels, measured on a 1440-line source; other source
    /// heights scale proportionally.</summary>
    private const double MoneyLeft = 360, MoneyRight = 4, MoneyTop = 24, MoneyBottom = 70, MoneyRef = 1440;

    /// <summary>Enlarge HUD overlay geometry. The banner is scaled up and kept near the top-right
    /// of the output frame.</summary>
    private const double MoneyWidthShare = 0.38, MoneyMarginX = 0.025, MoneyMarginY = 0.018;

    public static string Dir(Library lib) => Path.Combine(lib.Dir, "Exports");

    public static string NewPath(Library lib, Clip c, Kind kind, string extra = "")
    {
        string dir = Dir(lib);
        Directory.CreateDirectory(dir);
        string baseName = Path.GetFileNameWithoutExtension(c.Path) + extra + kind.Suffix;
        // Tries _2, _3 and so on until the name is free, so an earlier export is never
        // overwritten.
        for (int n = 1; ; n++)
        {
            string p = Path.Combine(dir, (n == 1 ? baseName : $"{baseName}_{n}") + ".mp4");
            if (!File.Exists(p)) return p;
        }
    }

    public static (int W, int H, int X, int Y) MoneyRegion(int w, int h)
    {
        // Offsets are measured from the right edge. At 1440 lines the scale is 1, which gives a
        // 356x46 region at x=w-360, y=24.
        double scale = h / MoneyRef;
        int left = Math.Max(0, (int)Math.Round(w - MoneyLeft * scale));
        int right = Math.Min(w, (int)Math.Round(w - MoneyRight * scale));
        int top = (int)Math.Round(MoneyTop * scale);
        int bottom = Math.Min(h, (int)Math.Round(MoneyBottom * scale));
        // Sides are floored to even numbers and kept at least 2.
        int rw = Math.Max(2, (right - left) / 2 * 2), rh = Math.Max(2, (bottom - top) / 2 * 2);
        return (rw, rh, left, top);
    }

    /// <summary>Graph that cuts the HUD banner out of <paramref name="src"/> and overlays it
    /// scaled onto <paramref name="main"/>.</summary>
    public static string MoneyOverlay(string src, string main, int srcW, int srcH, int width, int height, string outLabel)
    {
        var (rw, rh, x, y) = MoneyRegion(srcW, srcH);
        // For a 1080x1920 output the banner is 410 wide. Its height follows the crop aspect
        // (410*46/356 gives 52), and it sits 27 from the right and 35 from the top.
        int w = Even(width * MoneyWidthShare);
        int mx = (int)Math.Round(width * MoneyMarginX), my = (int)Math.Round(height * MoneyMarginY);
        int h = Even((double)w * rh / rw);
        return $"[{src}]crop={rw}:{rh}:{x}:{y},scale={w}:{h}:flags=lanczos[money];" +
            $"[{main}][money]overlay=W-w-{mx}:{my}:format=yuv420[{outLabel}]";
    }

    /// <summary>Settled rendition sizes. Vertical fixes the short side; landscape caps height and
    /// derives width, so a 4:3 source stays 4:3 instead of being stretched to 16:9.</summary>
    public readonly record struct Plan(int Width, int Height, int Fps, int VideoKbps, int AudioKbps);

    /// <param name="squeeze">Video budget multiplier that shrinks as the measured output overshoots.</param>
    public static Plan? PlanFor(Kind kind, double dur, int srcW, int srcH, double squeeze = 1.0)
    {
        dur = Math.Max(0.5, dur);
        int height;
        int video = 0, fps = 60, audio = 192;
        if (kind.LimitMb > 0)
        {
            // This is the kbps budget for the whole file: 92% of the cap, less 30 kB and 1 kB per
            // second. 25 MB over 60 s gives 3054 kbps, which means 128 audio, 2926 video and
            // 720p60.
            int total = (int)((kind.LimitMb * 1_000_000.0 * 0.92 - 30000 - dur * 1000) * 8 / dur / 1000);
            audio = total >= 4000 ? 160 : total >= 1500 ? 128 : total >= 700 ? 96 : 64;
            video = (int)((total - audio) * squeeze);
            // With less than 250 kbps of video the clip cannot fit, and the caller reports it as
            // too long.
            if (video < 250) return null;
            height = video >= 5000 ? 1080 : video >= 2800 ? 720 : video >= 1400 ? 540 : 360;
            fps = video >= 2800 ? 60 : 30;
            // The video rate is capped per height, so 720p never exceeds 7000 kbps however short
            // the clip.
            video = Math.Min(video, height == 1080 ? 12000 : height == 720 ? 7000 : height == 540 ? 4000 : 2000);
        }
        else height = 1080;

        if (kind.Vertical)
        {
            // Width is the short side, e.g. 1080x1920. Sources under 1080 lines stop at 720x1280.
            int h = srcH >= 1080 ? height : Math.Min(height, 720);
            return new Plan(h, Even(h * 16.0 / 9), fps, video, audio);
        }
        // A 1440x1080 source at height 720 gives 960x720.
        int eh = srcH > 0 ? Math.Min(height, Even(srcH)) : height;  // never beyond native resolution
        int ew = srcH > 0 ? Even((double)srcW * eh / srcH) : Even(eh * 16.0 / 9);
        return new Plan(ew, eh, fps, video, audio);
    }

    private static List<string> VideoArgs(Settings s, Plan p)
    {
        // A keyframe every two seconds of output frames.
        List<string> rest = ["-g", (p.Fps * 2).ToString()];
        // Zero kbps means uncapped, so compact quality-based encoding is used.
        if (p.VideoKbps <= 0)
            return [.. ClipTools.CompactEncoder(s, "compact"), .. rest];

        // Peak rate and buffer are both twice the target.
        string rate = $"{p.VideoKbps}k", max = $"{p.VideoKbps * 2}k", buf = $"{p.VideoKbps * 2}k";
        if (s.Encoder.EndsWith("_nvenc"))
            return ["-c:v", "h264_nvenc", "-preset", "p5", "-tune", "hq", "-rc", "vbr", "-multipass", "fullres",
                "-spatial-aq", "1", "-b:v", rate, "-maxrate", max, "-bufsize", buf, .. rest];
        if (s.Encoder.EndsWith("_amf"))
            return ["-c:v", "h264_amf", "-quality", "quality", "-rc", "vbr_peak", "-b:v", rate, "-maxrate", max,
                "-bufsize", buf, .. rest];
        return [.. Ff.MfArgs("cbr", rate), .. rest];
    }

    /// <summary>Encodes a finished file then enforces the size cap with up to two rescales.
    /// <paramref name="money"/> overlays the cropped MONEY banner in the top-right corner of a
    /// vertical video; landscape already carries the HUD, so it is a no-op there.</summary>
    public static (bool Ok, string Error) Make(Settings s, string src, string outPath, Kind kind,
        bool watermark, double start = 0, double? dur = null, AudioPick? pick = null, bool lowPriority = false,
        CancellationToken cancel = default, Action<double>? progress = null, bool money = false)
    {
        ProbeInfo info = Ff.Probe(s.Ffprobe, src);
        if (info.Width <= 0 || info.Height <= 0 || info.Duration <= 0)
            return (false, Loc.T("export.unreadable"));

        // Clamped to what remains after start, and to at least 0.1 s.
        double length = Math.Max(0.1, Math.Min(dur ?? double.MaxValue, info.Duration - start));
        long cap = kind.LimitMb * 1_000_000L;

        // The temp file is in the same folder as the output, so the final move is a rename. The
        // dot prefix marks it as unfinished.
        string tmp = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(outPath))!,
            "." + Path.GetFileNameWithoutExtension(outPath) + ".finishing.mp4");
        try
        {
            // First pass at estimated rates; later passes scale by the measured overshoot.
            double squeeze = 1.0;
            for (int pass = 0; pass < 3; pass++)
            {
                if (PlanFor(kind, length, info.Width, info.Height, squeeze) is not Plan p)
                    return (false, Loc.T("export.too_long", kind.LimitMb));
                if (!Encode(s, src, tmp, info, p, kind.Vertical, watermark, money && kind.Vertical, start, length, pick,
                    lowPriority, cancel, us => progress?.Invoke(Math.Min(1.0, us / 1e6 / length))))
                    return (false, cancel.IsCancellationRequested ? "" : Loc.T("export.failed"));
                long size = new FileInfo(tmp).Length;
                Log.Info($"export {Path.GetFileName(outPath)}: {p.Width}x{p.Height}@{p.Fps} v{p.VideoKbps}k a{p.AudioKbps}k → {size / 1e6:F2} MB");
                // A cap of 0 means uncapped, so the first pass is always kept.
                if (cap == 0 || size <= cap)
                {
                    File.Move(tmp, outPath, true);
                    return (true, "");
                }
                // Aims 5% under the cap. A 28 MB result against a 25 MB cap multiplies squeeze by
                // about 0.848.
                squeeze *= cap * 0.95 / size;
            }
            return (false, Loc.T("export.too_long", kind.LimitMb));
        }
        finally
        {
            // After a successful move tmp no longer exists; otherwise the partial file is removed.
            // Failures to delete are ignored.
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch (IOException) { }
        }
    }

    private static bool Encode(Settings s, string src, string outPath, ProbeInfo info, Plan plan, bool vertical,
        bool watermark, bool money, double start, double length, AudioPick? pick, bool lowPriority,
        CancellationToken cancel, Action<long> onTime)
    {
        string crop = vertical ? $"crop={VerticalCrop(info.Width, info.Height).W}:{VerticalCrop(info.Width, info.Height).H}:" +
            $"{VerticalCrop(info.Width, info.Height).X}:{VerticalCrop(info.Width, info.Height).Y}" : "";
        // Never raise the frame rate above the source.
        string fps = $"fps='min(source_fps,{plan.Fps})'";
        // Colour tags are fixed before the other filters.
        string colorFix = ClipTools.FixColorTags(info);
        string vf = string.Join(",", new[] { colorFix, crop, fps, $"scale={plan.Width}:{plan.Height}", "setsar=1" }.Where(x => x.Length > 0));
        string chain = $"[0:v]{vf}";
        // MONEY HUD on vertical: cut the banner from the full frame and paste it into the
        // top-right corner of the crop, before the watermark is applied.
        if (money)
        {
            // fps runs before split, so both branches carry identical frames for the overlay.
            string fullVf = string.Join(",", new[] { colorFix, fps }.Where(x => x.Length > 0));
            string cropVf = string.Join(",", new[] { crop, $"scale={plan.Width}:{plan.Height}", "setsar=1" }.Where(x => x.Length > 0));
            // The trailing null filter leaves the chain open, so the watermark label or format
            // filter is appended exactly as on the plain path.
            chain = $"[0:v]{fullVf},split=2[full][hud];[full]{cropVf}[vc];" +
                $"{MoneyOverlay("hud", "vc", info.Width, info.Height, plan.Width, plan.Height, "vm")};[vm]null";
        }
        string matrix = Watermark.MatrixOf(info);
        var wm = watermark ? (vertical ? Watermark.ForVertical(s, plan.Width, plan.Height) : Watermark.For(s, plan.Width, plan.Height)) : null;
        // The watermark image is input 1, added through inputs below.
        string graph = wm == null ? chain + ",format=yuv420p[v]"
            : chain + $"[v0];{wm.Overlay("v0", 1, "v1", matrix, false)};[v1]format=yuv420p[v]";

        List<string> maps = info.HasAudio ? ["-map", "0:a:0"] : [];
        // A chosen mix replaces the default first audio stream.
        if (info.HasAudio && AudioPick.Streams(info.Audio, pick) is { } pn)
        {
            graph += ";" + ClipTools.MixGraph(pn, "amix");
            maps = ["-map", "[amix]"];
        }
        List<string> aenc = info.HasAudio ? ["-c:a", "aac", "-b:a", $"{plan.AudioKbps}k", "-ac", "2", "-ar", "48000"] : [];
        List<string> inputs = wm != null ? ["-i", wm.File] : [];

        // With NVENC the first attempt also decodes with CUDA. The second attempt drops only the
        // hardware decode.
        foreach (bool cuda in s.Encoder.EndsWith("_nvenc") ? new[] { true, false } : new[] { false })
        {
            if (cancel.IsCancellationRequested) return false;
            List<string> args =
            [
                "-hide_banner", "-loglevel", "error", "-y",
                .. cuda ? new[] { "-hwaccel", "cuda" } : [],
                .. start > 0 ? new[] { "-ss", Ff.Inv(start, 3) } : [],
                "-i", src, .. inputs,
                "-t", Ff.Inv(length, 3), "-filter_complex", graph,
                "-map", "[v]", .. maps,
                .. VideoArgs(s, plan), .. aenc, "-map_metadata", "-1",
                "-progress", "pipe:1", "-nostats", "-movflags", "+faststart", outPath
            ];
            RunResult r = Ff.Run(s.Ffmpeg, args, 1800, lowPriority, cancel, onTime);
            if (cancel.IsCancellationRequested) return false;
            // A zero exit with a missing or empty file still counts as a failure.
            if (r.ExitCode == 0 && File.Exists(outPath) && new FileInfo(outPath).Length > 0)
                return true;
            // Only the last 300 characters of stderr are logged.
            Log.Warn($"export attempt failed rc={r.ExitCode}: {r.Stderr[^Math.Min(300, r.Stderr.Length)..]}");
        }
        return false;
    }
}
