using System.Runtime.InteropServices;
using ZalbeTra.Client.Core.Lockdown;

namespace ZalbeTra.Client.App.Kiosk;

/// <summary>
/// Swallows the key combinations that <see cref="KioskKeys"/> names (Windows keys, Print Screen,
/// Alt+Tab…) with a low-level keyboard hook while a kiosk exam is open. Windows only; elsewhere
/// it does nothing.
/// </summary>
internal static class KioskKeyboard
{
    private const int WhKeyboardLl = 13;
    private const int VkMenu = 0x12, VkControl = 0x11;
    private const uint LlkhfAltDown = 0x20;

    [StructLayout(LayoutKind.Sequential)]
    private struct KbdLlHookStruct { public uint VkCode, ScanCode, Flags, Time; public nint ExtraInfo; }

    private delegate nint HookProc(int code, nint wParam, nint lParam);

    [DllImport("user32.dll", SetLastError = true)] private static extern nint SetWindowsHookEx(int idHook, HookProc fn, nint hMod, uint threadId);
    [DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(nint hhk);
    [DllImport("user32.dll")] private static extern nint CallNextHookEx(nint hhk, int code, nint wParam, nint lParam);
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int vKey);
    [DllImport("kernel32.dll")] private static extern nint GetModuleHandle(string? name);

    private static nint _hook;
    // Kept in a field so the collector does not free the delegate the hook calls.
    private static readonly HookProc Proc = OnKey;

    public static void Set(bool on)
    {
        if (!OperatingSystem.IsWindows()) return;
        if (on && _hook == 0)
            _hook = SetWindowsHookEx(WhKeyboardLl, Proc, GetModuleHandle(null), 0);
        else if (!on && _hook != 0)
        {
            UnhookWindowsHookEx(_hook);
            _hook = 0;
        }
    }

    private static nint OnKey(int code, nint wParam, nint lParam)
    {
        if (code >= 0)
        {
            var k = Marshal.PtrToStructure<KbdLlHookStruct>(lParam);
            var alt = (k.Flags & LlkhfAltDown) != 0 || GetAsyncKeyState(VkMenu) < 0;
            var ctrl = GetAsyncKeyState(VkControl) < 0;
            if (KioskKeys.ShouldBlock(k.VkCode, alt, ctrl)) return 1;
        }
        return CallNextHookEx(_hook, code, wParam, lParam);
    }
}
