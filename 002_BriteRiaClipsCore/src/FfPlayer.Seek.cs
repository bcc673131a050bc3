using System.Text;

namespace BriteRia.Clips.Core;

public sealed partial class FfPlayer
{
    /// <summary>
    /// Serves the newest request: the frame shown or pending lands as it
    /// is, a frame a little ahead is read on to, anything else starts a
    /// process at the frame. False when the player was disposed meanwhile.
    /// </summary>
    private bool DoSeek()
    {
        long seq;
        double t;
        int shown, pending, pendingIdx;
        lock (_gate)
        {
            seq = _wantSeq;
            t = _wantT;
            shown = _shownIdx;
            pending = _pending;
            pendingIdx = _pendingIdx;
        }

        // The opening request at zero may come before the frame list: it is frame 0.
        int idx = _pts.Length == 0 ? 0 : IndexAt(t);
        var c = _cur;
        bool alive = c is { Killed: false } && !c.P.HasExited;
        if (alive && idx == shown) return Land(seq, -1, idx);
        if (alive && pending >= 0 && idx == pendingIdx) return Land(seq, pending, idx);

        // The pending picture is not the target, so it is let go and its buffer freed.
        lock (_gate) _pending = -1;
        int buf = FreeBuffer();
        if (alive && idx >= c!.Next && idx - c.Next < ReuseFrames)
        {
            if (ReadTo(c, idx, buf)) return Land(seq, buf, idx);
            Log.Warn($"ffmpeg player: ffmpeg stopped at frame {c.Next} of {_pts.Length} ({c.ErrText}); another process");
        }

        if (_cur != null) Kill(_cur);
        _cur = null;
        while (true)
        {
            var mode = _mode;
            var p = Take(_s, _w, _h) ?? throw new InvalidOperationException("no ffmpeg process");
            p.Used = true;
            _cur = p;
            // The first picture out is the one at the inpoint: the earlier ones decoded from the
            // keyframe get negative times and the select filter drops them.
            double at = _pts.Length > 0 ? _pts[idx] : t;
            var script = "ffconcat version 1.0\nfile '" + _path.Replace("'", "'\\''") + "'\ninpoint "
                         + Ff.Inv(at, 6) + "\n";
            p.Next = idx;
            bool ok;
            try
            {
                // Closing stdin ends the list, so the concat demuxer starts.
                p.P.StandardInput.BaseStream.Write(Encoding.UTF8.GetBytes(script));
                p.P.StandardInput.Close();
                ok = ReadTo(p, idx, buf);
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException)
            {
                ok = false;
            }

            if (ok) return Land(seq, buf, idx);
            lock (_gate) if (_disposed) return false;
            Kill(p);
            _cur = null;
            // A vulkan process that gives no picture falls back to the cpu once, for all players.
            if (mode != Mode.Vk)
                throw new InvalidOperationException($"ffmpeg gave no picture at frame {idx}: {p.ErrText}");
            Log.Warn($"ffmpeg player: vulkan gave no picture ({p.ErrText}); cpu instead");
            lock (PoolGate) _mode = Mode.Cpu;
        }
    }

    // Reads the pictures up to and including idx into buf.
    private bool ReadTo(Proc p, int idx, int buf)
    {
        while (p.Next <= idx)
        {
            if (!ReadFrame(p, buf)) return false;
            p.Next++;
        }

        return true;
    }

    // The request is answered before it lands.
    private bool Land(long seq, int buf, int idx)
    {
        Interlocked.Exchange(ref _doneSeq, seq);
        return Landed(seq, buf, idx);
    }
}
