/*
 * Watches for one key combination system-wide through a low-level keyboard hook and runs a
 * callback when it is pressed. Bind parses text such as "Ctrl+Shift+V", stores the key and
 * modifier flags, then starts a background thread that installs the hook and pumps messages for
 * it. The hook checks each key-down against the stored combination and queues the callback on the
 * thread pool. Unbind posts WM_QUIT, which ends the pump and removes the hook.
 */
using System.Runtime.InteropServices;
using BriteRia.Clips.Core;
namespace BriteRia.Clips;

public sealed class GlobalHotkey : IDisposable
{
    const int WH_KEYBOARD_LL = 13, WM_KEYDOWN = 0x100, WM_SYSKEYDOWN = 0x104, WM_QUIT = 0x12;
    private delegate nint HookProc(int code, nint wParam, nint lParam);
    /// <summary>
    /// Held in a field so the delegate passed to native code stays alive while the hook is
    /// installed.
    /// </summary>
    private readonly HookProc _proc;
    private readonly Action _onPress;
    /// <summary>
    /// Zero means unbound, and the hook ignores every key while it is zero.
    /// </summary>
    private volatile int _vk;
    private volatile bool _ctrl, _shift, _alt, _win;
    /// <summary>
    /// Id of the hook thread, or 0 when none runs.
    /// </summary>
    private volatile uint _thread;
    private long _lastFire;

    public GlobalHotkey(Action onPress) { _onPress = onPress; _proc = Hook; }

    private void Start()
    {
        // At most one hook thread exists, so rebinding only updates the fields the hook reads.
        if (_thread != 0) return;
        var ready = new ManualResetEventSlim();
        var t = new Thread(Bg.Guard(() =>
        {
            _thread = GetCurrentThreadId();
            var h = SetWindowsHookEx(WH_KEYBOARD_LL, _proc, GetModuleHandle(null), 0);
            if (h == 0) Log.Warn($"keyboard hook failed: {Marshal.GetLastWin32Error()}");
            ready.Set();
            // GetMessage returns 0 on WM_QUIT and -1 on error, so either one ends the loop.
            while (GetMessage(out var msg, 0, 0, 0) > 0) { }
            if (h != 0) UnhookWindowsHookEx(h);
        })) { IsBackground = true, Name = "hotkey" };
        t.Start();
        // Waits up to two seconds for the hook to be installed, and continues anyway on timeout.
        ready.Wait(2000);
    }

    public bool Bind(string text)
    {
        bool ctrl = false, shift = false, alt = false, win = false;
        int vk = 0;
        foreach (var p in text.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            switch (p.ToLowerInvariant())
            {
                case "ctrl": ctrl = true; break;
                case "shift": shift = true; break;
                case "alt": alt = true; break;
                case "win": win = true; break;
                default:
                    var c = new System.Windows.Input.KeyConverter();
                    try { if (c.ConvertFromInvariantString(p) is System.Windows.Input.Key k) vk = System.Windows.Input.KeyInterop.VirtualKeyFromKey(k); }
                    catch (Exception e) when (e is NotSupportedException or ArgumentException) { return false; }
                    break;
            }
        }
        // Modifier-only text such as "Ctrl+Shift" leaves vk at 0 and fails without touching the
        // current binding.
        if (vk == 0) return false;
        (_vk, _ctrl, _shift, _alt, _win) = (vk, ctrl, shift, alt, win);
        Start();
        return true;
    }

    public void Unbind() { _vk = 0; Stop(); }

    /// <summary>
    /// Clearing the id lets a later Start create a fresh thread.
    /// </summary>
    private void Stop() { if (_thread != 0) PostThreadMessage(_thread, WM_QUIT, 0, 0); _thread = 0; }

    private nint Hook(int code, nint w, nint l)
    {
        // The first int at lParam is the virtual key code, and modifiers must match exactly, so
        // holding an extra Alt blocks the match.
        if (code >= 0 && (w == WM_KEYDOWN || w == WM_SYSKEYDOWN) && Marshal.ReadInt32(l) == _vk && _vk != 0
            && Down(0x11) == _ctrl && Down(0x10) == _shift && Down(0x12) == _alt && (Down(0x5B) || Down(0x5C)) == _win)
        {
            long now = Environment.TickCount64;
            // Auto-repeat is suppressed: a press within 400 ms of the last firing is ignored.
            if (now - _lastFire > 400) { _lastFire = now; ThreadPool.QueueUserWorkItem(_ => _onPress()); }
        }
        // The event is always passed on, so other programs still see the keys.
        return CallNextHookEx(0, code, w, l);
    }

    static bool Down(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;

    public void Dispose() { Unbind(); }

    [StructLayout(LayoutKind.Sequential)] struct Msg { public nint Hwnd; public uint Message; public nint W, L; public uint Time; public int X, Y; }

    [DllImport("user32.dll", SetLastError = true)] static extern nint SetWindowsHookEx(int id, HookProc proc, nint mod, uint thread);
    [DllImport("user32.dll")] static extern bool UnhookWindowsHookEx(nint h);
    [DllImport("user32.dll")] static extern nint CallNextHookEx(nint h, int code, nint w, nint l);
    [DllImport("user32.dll")] static extern int GetMessage(out Msg m, nint hwnd, uint min, uint max);
    [DllImport("user32.dll")] static extern bool PostThreadMessage(uint thread, uint msg, nint w, nint l);
    [DllImport("user32.dll")] static extern short GetAsyncKeyState(int vk);
    [DllImport("kernel32.dll")] static extern uint GetCurrentThreadId();
    [DllImport("kernel32.dll")] static extern nint GetModuleHandle(string? name);
}
