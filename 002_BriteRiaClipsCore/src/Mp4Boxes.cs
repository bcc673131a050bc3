using System.Buffers.Binary;

namespace BriteRia.Clips.Core;

/// <summary>Minimal MP4 box reader: walks boxes and pulls track ids, timescales
/// and fragment decode times out of init segments and fragments.</summary>
public static class Mp4Boxes
{
    public static IEnumerable<(string Kind, int Body, int End)> Boxes(byte[] data, int pos = 0, int end = -1)
    {
        end = end < 0 ? data.Length : end;
        while (pos + 8 <= end)
        {
            // A 32-bit size of 1 means a 64-bit size follows the type; 0 means the box runs to
            // end.
            long size = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(pos));
            string kind = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
            int len = 8;
            if (size == 1) { size = (long)BinaryPrimitives.ReadUInt64BigEndian(data.AsSpan(pos + 8)); len = 16; }
            else if (size == 0) size = end - pos;
            // A truncated or undersized box ends the walk quietly, so later boxes are not visited.
            if (size < len || pos + size > end) yield break;
            // Body skips the 8- or 16-byte header.
            yield return (kind, pos + len, (int)(pos + size));
            pos += (int)size;
        }
    }

    private static (int Body, int End)? Child(byte[] data, int start, int end, string kind)
    {
        foreach (var (k, b, e) in Boxes(data, start, end))
            if (k == kind) return (b, e);
        return null;
    }

    /// <summary>The video track's id and timescale.</summary>
    public static (uint Id, uint Scale)? VideoTrack(byte[] moov)
        => Tracks(moov).Where(t => t.Handler == "vide")
                       .Select(t => ((uint, uint)?)(t.Id, t.Scale)).FirstOrDefault();

    /// <summary>(track_ID, timescale, handler) for every trak in a moov.</summary>
    public static List<(uint Id, uint Scale, string Handler)> Tracks(byte[] moov)
    {
        var r = new List<(uint, uint, string)>();
        foreach (var (k, b, e) in Boxes(moov))
        {
            if (k != "trak") continue;
            var tkhd = Child(moov, b, e, "tkhd");
            var mdia = Child(moov, b, e, "mdia");
            if (tkhd == null || mdia == null) continue;
            var hdlr = Child(moov, mdia.Value.Body, mdia.Value.End, "hdlr");
            var mdhd = Child(moov, mdia.Value.Body, mdia.Value.End, "mdhd");
            if (hdlr == null || mdhd == null) continue;
            // handler_type follows 4 bytes of version/flags and 4 bytes of pre_defined.
            string handler = System.Text.Encoding.ASCII.GetString(moov, hdlr.Value.Body + 8, 4);
            // track_ID and timescale sit at different offsets on v0 and v1.
            uint id = BinaryPrimitives.ReadUInt32BigEndian(moov.AsSpan(
                tkhd.Value.Body + (moov[tkhd.Value.Body] == 1 ? 20 : 12)));
            // Version/flags take 4 bytes, then two times of 4 bytes (v0) or 8 bytes (v1): offset
            // 12 or 20.
            uint scale = BinaryPrimitives.ReadUInt32BigEndian(moov.AsSpan(
                mdhd.Value.Body + (moov[mdhd.Value.Body] == 1 ? 20 : 12)));
            r.Add((id, scale, handler));
        }

        return r;
    }

    /// <summary>The earliest decode time, in seconds, over all tracks of the
    /// fragment's leading moof, using the timescales from the init segment.
    /// Null when either box is missing.</summary>
    public static double? StartTime(byte[] init, byte[] frag)
    {
        byte[]? moov = null, moof = null;
        foreach (var (k, b, e) in Boxes(init))
            if (k == "moov") moov = init[b..e];
        foreach (var (k, b, e) in Boxes(frag))
        {
            // Only the first box is looked at; a fragment not starting with moof yields null.
            if (k != "moof") break;
            moof = frag[b..e];
            break;
        }

        if (moov == null || moof == null) return null;
        double? t0 = null;
        foreach (var (track, scale, _) in Tracks(moov))
        {
            // Skipped to avoid dividing by zero.
            if (scale == 0) continue;
            var dt = FragmentTime(moof, track);
            if (dt == null) continue;
            // Example: decode time 180000 at timescale 90000 gives 2.0 s.
            t0 = t0 is null ? (double)dt / scale : Math.Min(t0.Value, (double)dt / scale);
        }

        return t0;
    }

    /// <summary>baseMediaDecodeTime for one track in a moof, in timescale units.</summary>
    public static ulong? FragmentTime(byte[] moof, uint trackId)
    {
        foreach (var (k, b, e) in Boxes(moof))
        {
            if (k != "traf") continue;
            var tfhd = Child(moof, b, e, "tfhd");
            var tfdt = Child(moof, b, e, "tfdt");
            if (tfhd == null || tfdt == null) continue;
            // track_ID follows the 4-byte version/flags of tfhd.
            if (BinaryPrimitives.ReadUInt32BigEndian(moof.AsSpan(tfhd.Value.Body + 4)) != trackId) continue;
            // Version 1 stores baseMediaDecodeTime in 64 bits, version 0 in 32.
            return moof[tfdt.Value.Body] == 1
                ? BinaryPrimitives.ReadUInt64BigEndian(moof.AsSpan(tfdt.Value.Body + 4))
                : BinaryPrimitives.ReadUInt32BigEndian(moof.AsSpan(tfdt.Value.Body + 4));
        }

        return null;
    }
}
