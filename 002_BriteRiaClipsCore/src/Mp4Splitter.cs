/*
 * Buffers a growing fragmented MP4 byte stream and cuts it into whole top-level boxes. ftyp and
 * moov boxes become the init segment, and the moov supplies the video track id and timescale. Each
 * moof is held until the next mdat, then joined with it into one fragment timed in seconds as
 * decode time over timescale. Bytes of an unfinished box stay buffered for the next Feed call.
 */
namespace BriteRia.Clips.Core;

/// <summary>Splits a growing fragmented MP4 stream into complete boxes: keeps the
/// init segment (ftyp + moov) and returns each fragment (moof + mdat) that carries
/// the video track, together with its decode time in seconds.</summary>
public sealed class Mp4Splitter
{
    private byte[] _buf = new byte[1 << 20];
    private int _len;
    private readonly MemoryStream _init = new();
    private byte[]? _initBytes;
    private (uint Id, uint Scale)? _track;
    private byte[]? _moof;
    private double? _moofT;

    /// <summary>
    /// Rebuilt from the stream only after an init box resets it to null.
    /// </summary>
    public byte[] Init => _initBytes ??= _init.ToArray();

    public List<(double T, byte[] Fragment)> Feed(ReadOnlySpan<byte> chunk)
    {
        // Grows to double or to an exact fit: a 1 MiB buffer holding 900 KiB, fed 300 KiB, becomes
        // 2 MiB.
        if (_len + chunk.Length > _buf.Length)
            Array.Resize(ref _buf, Math.Max(_buf.Length * 2, _len + chunk.Length));
        chunk.CopyTo(_buf.AsSpan(_len));
        _len += chunk.Length;
        var frags = new List<(double, byte[])>();
        int pos = 0;
        while (_len - pos >= 8)
        {
            long size = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(_buf.AsSpan(pos));
            string kind = System.Text.Encoding.ASCII.GetString(_buf, pos + 4, 4);
            int header = 8;
            if (size == 1)
            {
                // A 64-bit size needs all 16 header bytes buffered before it can be read.
                if (_len - pos < 16) break;
                size = (long)System.Buffers.Binary.BinaryPrimitives.ReadUInt64BigEndian(_buf.AsSpan(pos + 8));
                header = 16;
            }

            if (size < 8) throw new InvalidDataException($"bad MP4 box {kind} size {size}");
            // An incomplete box stops the scan with pos still at its start, so it is kept.
            if (_len - pos < size) break;
            var box = _buf.AsSpan(pos, (int)size);
            pos += (int)size;
            switch (kind)
            {
                case "ftyp" or "moov":
                    // Init boxes arriving while a moof waits for its mdat are skipped.
                    if (_moof != null) continue;
                    _init.Write(box);
                    _initBytes = null;
                    if (kind == "moov") _track = Mp4Boxes.VideoTrack(box[header..].ToArray());
                    break;
                case "moof":
                    _moof = box.ToArray();
                    _moofT = null;
                    // With no video track or no tfdt for it, the time stays null and the paired
                    // mdat is dropped.
                    if (_track is { } tk && Mp4Boxes.FragmentTime(_moof[header..], tk.Id) is ulong dt)
                        _moofT = (double)dt / tk.Scale;
                    break;
                case "mdat":
                    if (_moof == null) break;
                    if (_moofT is double mt)
                    {
                        var frag = new byte[_moof.Length + box.Length];
                        _moof.CopyTo(frag, 0);
                        box.CopyTo(frag.AsSpan(_moof.Length));
                        frags.Add((mt, frag));
                    }

                    _moof = null;
                    break;
            }
        }

        // Shifts the unconsumed tail to the front of the buffer.
        if (pos > 0) { Buffer.BlockCopy(_buf, pos, _buf, 0, _len - pos); _len -= pos; }
        return frags;
    }
}
