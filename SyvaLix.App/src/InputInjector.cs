using System.Runtime.InteropServices;

namespace SyvaLix.App;

/// <summary>
/// Performs on this computer the mouse and keyboard input a viewer sent (user32 SendInput) and
/// Ctrl+Alt+Del (sas.dll SendSAS). Input that cannot be injected is ignored.
/// </summary>
internal static class InputInjector
{
    const uint MoveFlag = 0x0001, WheelFlag = 0x0800, VirtualDesk = 0x4000, Absolute = 0x8000;
    const uint KeyExtended = 0x0001, KeyUp = 0x0002;

    [StructLayout(LayoutKind.Sequential)]
    struct MOUSEINPUT { public int dx, dy; public uint mouseData, dwFlags, time; public IntPtr dwExtraInfo; }

    [StructLayout(LayoutKind.Sequential)]
    struct KEYBDINPUT { public ushort wVk, wScan; public uint dwFlags, time; public IntPtr dwExtraInfo; }

    // IntPtr alanı birliği 8 baytta hizalar: x64'te ofset 8, boyut 40; x86'da ofset 4, boyut 28.
    [StructLayout(LayoutKind.Explicit)]
    struct InputUnion { [FieldOffset(0)] public MOUSEINPUT mi; [FieldOffset(0)] public KEYBDINPUT ki; }

    [StructLayout(LayoutKind.Sequential)]
    struct INPUT { public uint type; public InputUnion u; }

    [DllImport("user32.dll", SetLastError = true)]
    static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);

    [DllImport("user32.dll")]
    static extern uint MapVirtualKeyW(uint uCode, uint uMapType);

    [DllImport("sas.dll")]
    static extern void SendSAS(bool asUser);

    /// <summary>x, y: pixels of <paramref name="screen"/> from its top-left; clamped into it.</summary>
    public static void MouseMove(Rectangle screen, int x, int y)
    {
        var v = SystemInformation.VirtualScreen;
        x = screen.X + Math.Clamp(x, 0, screen.Width - 1) - v.X;
        y = screen.Y + Math.Clamp(y, 0, screen.Height - 1) - v.Y;
        // Pikselin ortasına normalleştir: 0..65535 sanal masaüstünü kaplar
        Mouse((int)((2L * x + 1) * 32768 / v.Width), (int)((2L * y + 1) * 32768 / v.Height), 0, MoveFlag | Absolute | VirtualDesk);
    }

    /// <summary>button: 0 left, 1 right, 2 middle.</summary>
    public static void MouseButton(byte button, bool down)
    {
        if (button > 2) return;
        // LEFTDOWN 0x2, RIGHTDOWN 0x8, MIDDLEDOWN 0x20; UP bayrağı bir bit yukarıda
        Mouse(0, 0, 0, (down ? 2u : 4u) << (2 * button));
    }

    /// <summary>delta in WHEEL_DELTA (120) units, positive away from the user.</summary>
    public static void Wheel(short delta) => Mouse(0, 0, unchecked((uint)delta), WheelFlag);

    /// <summary>vk: Windows virtual-key code (the WinForms Keys value).</summary>
    public static void Key(ushort vk, bool down)
    {
        uint flags = (down ? 0 : KeyUp) | (IsExtended(vk) ? KeyExtended : 0);
        ushort scan = 0;
        try { scan = (ushort)MapVirtualKeyW(vk, 0); } catch { }
        Send(new INPUT { type = 1, u = { ki = new KEYBDINPUT { wVk = vk, wScan = scan, dwFlags = flags } } });
    }

    public static void SendSas()
    {
        try { SendSAS(false); } catch { /* servis/uiAccess yoksa yapılamaz */ }
    }

    // Oklar, Insert/Delete/Home/End/PageUp/PageDown, Win, Apps, Divide, NumLock, sağ Ctrl/Alt
    static bool IsExtended(ushort vk) => vk is >= 0x21 and <= 0x28 or 0x2D or 0x2E or 0x5B or 0x5C or 0x5D
        or 0x6F or 0x90 or 0xA3 or 0xA5;

    static void Mouse(int dx, int dy, uint data, uint flags) =>
        Send(new INPUT { type = 0, u = { mi = new MOUSEINPUT { dx = dx, dy = dy, mouseData = data, dwFlags = flags } } });

    static void Send(INPUT input)
    {
        try { SendInput(1, [input], Marshal.SizeOf<INPUT>()); } catch { /* enjekte edilemezse yok sayılır */ }
    }
}
