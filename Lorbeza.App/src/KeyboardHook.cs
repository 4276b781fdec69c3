/*
 * Installs a Windows low-level keyboard hook from a dedicated background thread, which then pumps
 * messages so the system can call the hook. Install starts that thread and blocks until the hook
 * is set, or rethrows its failure. For each key-down or key-up, Callback builds modifier flags
 * from the live key state and asks the handler. True swallows the key; otherwise it passes to the
 * next hook. Dispose posts a quit message that ends the loop, and the thread then removes the hook
 * itself.
 */
using System.Runtime.InteropServices;
using Lorbeza.Core;

namespace Lorbeza.Service;

/// <summary>
/// Win32 low-level keyboard hook on its own thread with a message loop. Each key goes to the
/// handler; a key the handler takes is not passed on to other applications.
/// </summary>
internal sealed class KeyboardHook : IDisposable
{
    private const int WhKeyboardLl = 13;
    private const int WmKeyDown = 0x0100;
    private const int WmKeyUp = 0x0101;
    private const int WmSysKeyDown = 0x0104;
    private const int WmSysKeyUp = 0x0105;
    private const uint WmQuit = 0x0012;

    private delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);

    [StructLayout(LayoutKind.Sequential)]
    private struct Msg
    {
        public IntPtr Window;
        public uint Message;
        public IntPtr WParam;
        public IntPtr LParam;
        public uint Time;
        public int X;
        public int Y;
    }

    [DllImport("user32.dll", SetLastError = true)] private static extern IntPtr SetWindowsHookEx(int id, HookProc proc, IntPtr module, uint threadId);
    [DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(IntPtr hook);
    [DllImport("user32.dll")] private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")] private static extern int GetMessage(out Msg message, IntPtr window, uint min, uint max);
    [DllImport("user32.dll")] private static extern bool PostThreadMessage(uint threadId, uint message, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int key);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
    [DllImport("kernel32.dll")] private static extern IntPtr GetModuleHandle(string? name);

    private readonly Func<int, HotkeyModifiers, bool, bool> _handler;
    // Kept in a field so the delegate outlives the native hook.
    private readonly HookProc _proc;
    private IntPtr _hook;
    /// <summary>
    /// Written on the hook thread before the install task completes, so once Install returns,
    /// Dispose can post to this thread.
    /// </summary>
    private uint _threadId;

    private KeyboardHook(Func<int, HotkeyModifiers, bool, bool> handler)
    {
        _handler = handler;
        _proc = Callback;
    }

    /// <summary>Installs the hook; throws when the system has none.</summary>
    public static KeyboardHook Install(Func<int, HotkeyModifiers, bool, bool> handler)
    {
        var hook = new KeyboardHook(handler);
        var installed = new TaskCompletionSource();
        var thread = new Thread(() => hook.Run(installed)) { IsBackground = true, Name = "Lorbeza keyboard hook" };
        thread.Start();
        // Blocks the caller until Run completes the task; a failed install is rethrown here as the
        // original exception.
        installed.Task.GetAwaiter().GetResult();
        return hook;
    }

    private void Run(TaskCompletionSource installed)
    {
        try
        {
            _threadId = GetCurrentThreadId();
            // Thread id 0 makes the hook global for the desktop, and the module handle is that of
            // the running executable.
            _hook = SetWindowsHookEx(WhKeyboardLl, _proc, GetModuleHandle(null), 0);
            if (_hook == IntPtr.Zero) throw new InvalidOperationException("SetWindowsHookEx: " + Marshal.GetLastWin32Error());
        }
        catch (Exception error)
        {
            installed.SetException(error);
            return;
        }
        installed.SetResult();
        // GetMessage returns 0 for the quit message and -1 on error, and either ends the loop. The
        // loop must keep running on this thread for the system to deliver hook calls.
        while (GetMessage(out _, IntPtr.Zero, 0, 0) > 0) { }
        UnhookWindowsHookEx(_hook);
    }

    private IntPtr Callback(int code, IntPtr wParam, IntPtr lParam)
    {
        var message = (int)wParam;
        // A negative code must go straight to the next hook without inspection.
        if (code >= 0 && message is WmKeyDown or WmKeyUp or WmSysKeyDown or WmSysKeyUp)
        {
            // The first field of the low-level keyboard data is the virtual-key code.
            var virtualKey = Marshal.ReadInt32(lParam);
            var modifiers = HotkeyModifiers.None;
            // GetAsyncKeyState sets the sign bit while a key is down, so a negative value means
            // held.
            if (GetAsyncKeyState(0x11) < 0) modifiers |= HotkeyModifiers.Control;
            if (GetAsyncKeyState(0x12) < 0) modifiers |= HotkeyModifiers.Alt;
            if (GetAsyncKeyState(0x10) < 0) modifiers |= HotkeyModifiers.Shift;
            if (GetAsyncKeyState(0x5B) < 0 || GetAsyncKeyState(0x5C) < 0) modifiers |= HotkeyModifiers.Windows;
            try
            {
                // Returning nonzero keeps the key from later hooks and applications. A handler
                // that throws falls through, and the key is passed on.
                if (_handler(virtualKey, modifiers, message is WmKeyDown or WmSysKeyDown)) return 1;
            }
            catch (Exception) { }
        }
        return CallNextHookEx(_hook, code, wParam, lParam);
    }

    public void Dispose() => PostThreadMessage(_threadId, WmQuit, IntPtr.Zero, IntPtr.Zero);
}
