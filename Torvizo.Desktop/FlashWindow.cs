using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Torvizo.Desktop;

/// <summary>
/// Flashes a window until the user activates it, to get attention without
/// stealing focus from another application.
/// </summary>
internal static class FlashWindow
{
    [StructLayout(LayoutKind.Sequential)]
    private struct FLASHWINFO
    {
        public uint cbSize;
        public nint hwnd;
        public uint dwFlags;
        public uint uCount;
        public uint dwTimeout;
    }

    // FLASHW_ALL | FLASHW_TIMERNOFG: flash caption and taskbar button until the
    // window comes to the foreground.
    private const uint FLASHWINFOFLAGS = 0x3 | 0xC;

    [DllImport("user32.dll")]
    private static extern bool FlashWindowEx(ref FLASHWINFO info);

    /// <summary>Mark a form as wanting attention without stealing focus.</summary>
    public static void Flash(Form form)
    {
        // cbSize must hold the struct's marshalled size or the call is rejected. dwTimeout left at
        // 0 makes the flash follow the cursor blink rate.
        var info = new FLASHWINFO
        {
            cbSize = (uint)Marshal.SizeOf<FLASHWINFO>(),
            hwnd = form.Handle,
            dwFlags = FLASHWINFOFLAGS,
            uCount = 5,
        };
        FlashWindowEx(ref info);
    }
}
