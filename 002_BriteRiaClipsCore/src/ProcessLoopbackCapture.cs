/*
 * Captures the audio of one process tree, or of everything except it, as 48 kHz 16-bit stereo PCM
 * through the Windows process-loopback activation path, and raises it as NAudio wave-in events.
 * The constructor test-activates the audio client once, and StartRecording then runs a dedicated
 * thread that activates it again, initializes it in shared, event-driven loopback mode and drains
 * packets until StopRecording sets the stop flag. The two threads share only the volatile stop
 * flag. Every packet and the final stop notice are raised on that capture thread.
 */
using System.Runtime.InteropServices;
using NAudio.Wave;

namespace BriteRia.Clips.Core;

/// <summary>
/// Game-only WASAPI capture via Windows' process loopback
/// (ActivateAudioInterfaceAsync with process-loopback activation params).
///
/// Unlike endpoint loopback, this captures a single process tree
/// (or everything except it), not the whole render endpoint.
///
/// Records raw PCM 48 kHz 16-bit stereo.
///
/// One object = one process's audio.
/// </summary>
public sealed class ProcessLoopbackCapture : IWaveIn
{
    /// <summary>
    /// Must agree with the format requested in Run: 2 channels of 16 bits give 4 bytes per frame,
    /// which is why Run turns frame counts into bytes by multiplying by 4.
    /// </summary>
    public WaveFormat WaveFormat { get; set; } = new(48000, 16, 2);
    public event EventHandler<WaveInEventArgs>? DataAvailable;
    public event EventHandler<StoppedEventArgs>? RecordingStopped;

    readonly int _pid;
    readonly bool _include;
    Thread? _thread;
    /// <summary>
    /// Written by StopRecording on the caller's thread and polled by the capture loop, hence
    /// volatile.
    /// </summary>
    volatile bool _stop;

    public ProcessLoopbackCapture(int pid, bool include)
    {
        _pid = pid;
        _include = include;
        // Fail fast if the interface can't be activated at all, so the
        // caller never hands us an object the segmenter would choke on.
        Marshal.ReleaseComObject(Activate());
    }

    public void StartRecording()
    {
        _stop = false;
        // A background thread, so a capture that is never stopped does not keep the process alive.
        _thread = new Thread(Run) { IsBackground = true,
            Name = "process-loopback", Priority = ThreadPriority.AboveNormal };
        _thread.Start();
    }

    public void StopRecording()
    {
        _stop = true;
        // Waits at most 2 s. The loop sees the flag within about 100 ms, but if the thread is
        // still inside a handler or COM call, this returns early and RecordingStopped fires
        // afterwards.
        _thread?.Join(2000);
    }

    public void Dispose() => StopRecording();

    // ---- activation ------------------------------------------------

    [StructLayout(LayoutKind.Explicit, Size = 24)]
    struct PropVariantBlob
    {
        /// <summary>
        /// The offsets place the fields where a 64-bit PROPVARIANT holding a BLOB keeps them: the
        /// type tag first, then the blob length and pointer inside the union at offset 8.
        /// </summary>
        [FieldOffset(0)] public ushort vt;        // VT_BLOB = 0x41
        [FieldOffset(8)] public uint cbSize;
        [FieldOffset(16)] public IntPtr pBlobData;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct ActivationParams
    {
        /// <summary>
        /// The three ints are laid out in sequence and passed as the blob data, so their order and
        /// widths must not change.
        /// </summary>
        public int ActivationType;        // 1 = process loopback
        public uint TargetProcessId;
        public int LoopbackMode;          // 0 include, 1 exclude
    }

    [DllImport("Mmdevapi.dll", ExactSpelling = true)]
    static extern int ActivateAudioInterfaceAsync(
        [MarshalAs(UnmanagedType.LPWStr)] string deviceInterfacePath,
        ref Guid riid, IntPtr activationParams,
        IActivateAudioInterfaceCompletionHandler handler,
        out IActivateAudioInterfaceAsyncOperation operation);

    [ComImport, Guid("41D949AB-9862-444A-80F6-C261334DA5EB"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IActivateAudioInterfaceCompletionHandler
    {
        [PreserveSig]
        int ActivateCompleted(IActivateAudioInterfaceAsyncOperation op);
    }

    [ComImport, Guid("72A22D78-CDE4-431D-B8CC-843A71199B6D"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IActivateAudioInterfaceAsyncOperation
    {
        void GetActivateResult(out int activateResult,
            [MarshalAs(UnmanagedType.IUnknown)] out object activatedInterface);
    }

    // ---- WASAPI interfaces -----------------------------------------

    [ComImport, Guid("1CB9AD4C-DBFA-4c32-B178-C2F568A703B2"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IAudioClient
    {
        [PreserveSig] int Initialize(int shareMode, uint streamFlags,
            long bufferDuration, long periodicity,
            ref WaveFormatEx format, IntPtr sessionGuid);
        [PreserveSig] int GetBufferSize(out uint frames);
        [PreserveSig] int GetStreamLatency(out long latency);
        [PreserveSig] int GetCurrentPadding(out uint frames);
        [PreserveSig] int IsFormatSupported(int shareMode, IntPtr format, out IntPtr closest);
        [PreserveSig] int GetMixFormat(out IntPtr format);
        [PreserveSig] int GetDevicePeriod(out long defaultPeriod, out long minimumPeriod);
        [PreserveSig] int Start();
        [PreserveSig] int Stop();
        [PreserveSig] int Reset();
        [PreserveSig] int SetEventHandle(IntPtr handle);
        [PreserveSig] int GetService(ref Guid riid,
            [MarshalAs(UnmanagedType.IUnknown)] out object service);
    }

    [ComImport, Guid("C8ADBD64-E71E-48a0-A4DE-185C395CD317"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IAudioCaptureClient
    {
        [PreserveSig] int GetBuffer(out IntPtr data, out uint frames,
            out uint flags, out ulong devicePosition, out ulong qpcPosition);
        [PreserveSig] int ReleaseBuffer(uint frames);
        [PreserveSig] int GetNextPacketSize(out uint frames);
    }

    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    struct WaveFormatEx
    {
        public ushort wFormatTag;
        public ushort nChannels;
        public uint nSamplesPerSec;
        public uint nAvgBytesPerSec;
        public ushort nBlockAlign;
        public ushort wBitsPerSample;
        public ushort cbSize;
    }

    IAudioClient Activate()
    {
        // Activate AUDIOCLIENT with process-loopback activation params.
        var ap = new ActivationParams
        {
            ActivationType = 1,                 // process loopback
            TargetProcessId = (uint)_pid,
            LoopbackMode = _include ? 0 /* include */ : 1 /* exclude */,
        };

        int apSize = Marshal.SizeOf<ActivationParams>();
        // Both buffers stay allocated until activation has completed or timed out, because the
        // property blob points at apBuf.
        IntPtr apBuf = Marshal.AllocHGlobal(apSize);
        IntPtr pvBuf = Marshal.AllocHGlobal(Marshal.SizeOf<PropVariantBlob>());
        try
        {
            Marshal.StructureToPtr(ap, apBuf, false);
            var pv = new PropVariantBlob
            {
                vt = 0x41, // VT_BLOB — PROPVARIANT blob
                cbSize = (uint)apSize,
                pBlobData = apBuf,
            };
            Marshal.StructureToPtr(pv, pvBuf, false);

            var handler = new Completion();
            Guid iidClient = typeof(IAudioClient).GUID;
            Check(ActivateAudioInterfaceAsync(
                "VAD\\Process_Loopback", ref iidClient, pvBuf,
                handler, out var op));
            // The completion callback may arrive on another thread, so activation blocks here for
            // up to 5 s. Without the wait, GetActivateResult could be read before the operation
            // finished.
            if (!handler.Done.Wait(5000))
                throw new TimeoutException("process loopback activation timed out");
            op.GetActivateResult(out int hr, out object obj);
            // A failing activation HRESULT is thrown here, so the constructor and Run both fail
            // with an exception instead of returning a null client.
            Check(hr);
            return (IAudioClient)obj;
        }
        finally
        {
            Marshal.FreeHGlobal(pvBuf);
            Marshal.FreeHGlobal(apBuf);
        }
    }

    /// <summary>
    /// Marked with IAgileObject so COM can call ActivateCompleted from any apartment without
    /// marshaling back to the thread that started activation.
    /// </summary>
    sealed class Completion : IActivateAudioInterfaceCompletionHandler, IAgileObject
    {
        public readonly ManualResetEventSlim Done = new();
        public int ActivateCompleted(IActivateAudioInterfaceAsyncOperation op)
        {
            Done.Set();
            return 0;
        }
    }

    [ComImport, Guid("94EA2B94-E9CC-49E0-C0FF-EE64CA8F5B90"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IAgileObject { }

    // ---- capture loop ----------------------------------------------

    void Run()
    {
        Exception? err = null;
        IAudioClient? client = null;
        IAudioCaptureClient? cap = null;
        // Signalled by the audio engine when a buffer is ready, because the stream is initialized
        // with the event-callback flag.
        var evt = new AutoResetEvent(false);
        try
        {
            client = Activate();
            var fmt = new WaveFormatEx
            {
                wFormatTag = 1, // PCM
                nChannels = 2,
                nSamplesPerSec = 48000,
                nAvgBytesPerSec = 48000 * 2 * 2,
                nBlockAlign = 4,
                wBitsPerSample = 16,
                cbSize = 0,
            };

            // AUTOCONVERTPCM together with the default-quality resampler lets the engine convert
            // its mix format into the fixed 48 kHz stereo format requested below.
            const uint AUTOCONVERTPCM = 0x80000000;
            const uint SRC_DEFAULT_QUALITY = 0x08000000;
            const uint LOOPBACK = 0x00020000;
            const uint EVENTCALLBACK = 0x00040000;
            Check(client.Initialize(
                0 /*shared*/,
                LOOPBACK | EVENTCALLBACK | AUTOCONVERTPCM | SRC_DEFAULT_QUALITY,
                2000000,           // bufferDuration: 200 ms, 100 ns units
                0,
                ref fmt,
                IntPtr.Zero));

            Check(client.SetEventHandle(evt.SafeWaitHandle.DangerousGetHandle()));
            Guid iid = typeof(IAudioCaptureClient).GUID;
            Check(client.GetService(ref iid, out object svc));
            cap = (IAudioCaptureClient)svc;

            Check(client.Start());

            // One second of audio (48000 × 2 × 2 = 192000 bytes), grown only if a single packet is
            // larger. The same array is reused for every event, so handlers must copy the data
            // before returning.
            byte[] buf = new byte[48000 * 2 * 2];
            while (!_stop)
            {
                // The 100 ms timeout keeps the stop flag checked even when no packet events
                // arrive.
                evt.WaitOne(100);
                // Drains every queued packet before waiting again. A failing GetNextPacketSize
                // ends only this inner pass, and the outer loop waits for the next event.
                while (!_stop && cap.GetNextPacketSize(out uint frames) == 0 && frames > 0)
                {
                    Check(cap.GetBuffer(out IntPtr data, out uint n,
                        out uint flags, out _, out ulong qpc));
                    int bytes = (int)n * 4;
                    if (buf.Length < bytes)
                        buf = new byte[bytes];
                    bool silent = (flags & 0x2) != 0; // AUDCLNT_BUFFERFLAGS_SILENT
                    if (silent)
                        Array.Clear(buf, 0, bytes);
                    else
                        Marshal.Copy(data, buf, 0, bytes);
                    // The buffer is released before handlers run, so the engine can reuse it while
                    // the copy in buf is delivered.
                    Check(cap.ReleaseBuffer(n));
                    // AUDCLNT_BUFFERFLAGS_TIMESTAMP_ERROR: the position
                    // can't be trusted, so pass none.
                    long pos = (flags & 0x4) != 0 ? 0 : (long)qpc;
                    // Empty packets raise no event.
                    if (bytes > 0)
                        DataAvailable?.Invoke(this, new StampedWaveInEventArgs(buf, bytes, pos));
                }
            }
            client.Stop();
        }
        catch (Exception e)
        {
            // Any failure, including activation or initialization, ends the capture. It is logged
            // and handed to RecordingStopped, while a normal stop passes null.
            err = e;
            Log.Warn($"process loopback ({_pid}, {(_include ? "include" : "exclude")}) stopped: {e.Message}");
        }
        finally
        {
            if (cap != null) Marshal.ReleaseComObject(cap);
            if (client != null) Marshal.ReleaseComObject(client);
            evt.Dispose();
            // Runs exactly once per capture thread, after the COM objects and event handle are
            // released, so listeners see a capture that is fully torn down.
            RecordingStopped?.Invoke(this, new StoppedEventArgs(err));
        }
    }

    static void Check(int hr)
    {
        // Only negative HRESULTs count as failures, so success codes such as S_FALSE pass without
        // an exception.
        if (hr < 0) Marshal.ThrowExceptionForHR(hr);
    }
}
