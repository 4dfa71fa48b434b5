using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace Torvizo.Desktop;

/// <summary>
/// When the secure desktop turns on (UAC prompt, Ctrl+Alt+Del, screen saver)
/// a thread left on the normal desktop can no longer see or drive it. This
/// class attaches the calling thread to whatever desktop currently receives
/// input, so the UAC dialog becomes visible and can be clicked, and brings it
/// back to "Default" when the secure desktop closes.
/// </summary>
internal static class DesktopSwitcher
{
    private static long _uacCheckedAt;
    private static bool _uacShowing;

    [ThreadStatic]
    private static nint _threadDesktop; // per-thread attached secure desktop

    private const uint GENERIC_ALL = 0x10000000;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint OpenInputDesktop(uint dwFlags, bool fInherit, uint dwDesiredAccess);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetThreadDesktop(nint hDesktop);

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint OpenDesktop(string lpszDesktop, uint dwFlags, bool fInherit, uint dwDesiredAccess);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool CloseDesktop(nint hDesktop);

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetUserObjectInformation(nint hObj, int nIndex, StringBuilder? pvInfo, int nLength, out int lpnLengthNeeded);

    public static bool Enabled { get; set; }

    /// <summary>
    /// Track the interactive desktop only. LogonUI's transient Winlogon/Logon
    /// desktops are not the person's desktop: while one of them takes input
    /// and no UAC prompt is showing, the thread goes back to "Default".
    /// </summary>
    public static bool OnlyDefault { get; set; }

    /// <summary>
    /// Is the UAC prompt currently on screen ("consent.exe" runs in the agent's
    /// session and LogonUI does not)? Cheap enough to call on every key press.
    /// </summary>
    public static bool UacShowing(bool fresh = false)
    {
        // The value changes only when a UAC prompt opens or closes, so unless
        // a fresh answer is asked for, it is good for half a second.
        long now = Environment.TickCount64;
        // Interlocked keeps the 64-bit timestamp read whole without a lock. Within 500 ms the
        // cached answer is returned: checked at 10 000 and asked at 10 400 gives the cached value,
        // while asked at 10 600 triggers a recheck.
        if (!fresh && unchecked(now - Interlocked.Read(ref _uacCheckedAt)) < 500) return _uacShowing;

        bool Running(string name, int session)
        {
            bool found = false;
            foreach (var process in Process.GetProcessesByName(name))
            {
                // Reading SessionId throws if the process has already exited, and such a process
                // then does not count.
                try { found |= process.SessionId == session; } catch { /* gone */ }
                process.Dispose();
            }
            return found;
        }
        int session; using (var self = Process.GetCurrentProcess()) session = self.SessionId;
        // When LogonUI also runs in this session, the secure desktop is a logon or Ctrl+Alt+Del
        // screen and not a UAC prompt.
        _uacShowing = Running("consent", session) && !Running("LogonUI", session);
        Interlocked.Exchange(ref _uacCheckedAt, now);
        return _uacShowing;
    }

    /// <summary>
    /// Called before every input event: point this thread at the desktop that
    /// really receives input (or back to "Default" when the secure desktop
    /// closes). The handle of the attached desktop is kept per thread; the
    /// previous one is closed once the thread has moved on.
    /// </summary>
    public static void SyncCurrentThread()
    {
        if (!Enabled) return;
        // In OnlyDefault mode do not jump to an input desktop other than
        // "Default" unless a UAC prompt is showing on it.
        if (OnlyDefault && !string.Equals(InputDesktopName(), "Default", StringComparison.OrdinalIgnoreCase) && !UacShowing(fresh: true)) { BackToDefault(); return; }
        // Full access is requested because input will be sent here. Without admin or SYSTEM rights
        // the open fails and the thread stays where it is.
        nint hDesktop = OpenInputDesktop(0, false, GENERIC_ALL);
        if (hDesktop == IntPtr.Zero) return;                 // input desktop not readable (no admin/SYSTEM)
        if (SetThreadDesktop(hDesktop))
        {
            // The previous handle is closed only after the thread has left it. It is also kept
            // when the same handle value came back, because closing it would close the desktop
            // just attached.
            if (_threadDesktop != IntPtr.Zero && _threadDesktop != hDesktop) CloseDesktop(_threadDesktop);
            _threadDesktop = hDesktop;                       // kept open: closing an attached HDESK fails
        }
        else
        {
            CloseDesktop(hDesktop);                          // desktop busy; keep the current one
        }
    }

    /// <summary>
    /// Go back to the real desktop once the secure desktop closes: reopen
    /// "Default" with full access and attach this thread to it.
    /// </summary>
    private static void BackToDefault()
    {
        // With no stored handle the thread is still on its original desktop, so there is nothing
        // to return from.
        if (_threadDesktop == IntPtr.Zero) return;           // never left the normal desktop
        nint hDesktop = OpenDesktop("Default", 0, false, GENERIC_ALL);
        if (hDesktop == IntPtr.Zero) return;
        if (SetThreadDesktop(hDesktop))
        {
            // The old handle is released only after the switch succeeded, because if the switch
            // fails the thread is still attached to it.
            CloseDesktop(_threadDesktop);
            _threadDesktop = hDesktop;                       // kept open, as above
        }
        else
        {
            CloseDesktop(hDesktop);                          // desktop busy: try again on the next input event
        }
    }

    private const uint DESKTOP_READOBJECTS = 0x0001;         // reading the desktop name is enough to observe it
    private const int UOI_NAME = 2;

    /// <summary>
    /// Current input desktop name, or null if it cannot be read. The name tells
    /// whether a UAC prompt (or any other secure desktop) opened or closed.
    /// </summary>
    public static string? InputDesktopName()
    {
        nint hDesktop = OpenInputDesktop(0, false, DESKTOP_READOBJECTS);
        if (hDesktop == IntPtr.Zero) return null;
        try
        {
            var sb = new StringBuilder(256);
            // The length is in bytes and the text is UTF-16, so 256 characters give 512 bytes.
            return GetUserObjectInformation(hDesktop, UOI_NAME, sb, sb.Capacity * 2, out _) ? sb.ToString() : null;
        }
        finally { CloseDesktop(hDesktop); }
    }

    /// <summary>
    /// Create and run a form on the named desktop from a dedicated STA thread.
    /// Returns the form once its handle exists (waiting at most five seconds),
    /// or null if the desktop could not be opened or the form failed.
    /// </summary>
    public static T? ShowOnDesktop<T>(string desktopName, Func<T> create) where T : Form
    {
        // The thread attaches to the desktop before creating any window, and
        // releases its handle to that desktop when the form's loop ends.
        T? form = null;
        var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            nint hDesktop = OpenDesktop(desktopName, 0, false, GENERIC_ALL);
            try
            {
                // The thread attaches before create() because windows belong to their thread's
                // desktop, and a thread that already owns windows cannot switch.
                if (hDesktop == IntPtr.Zero || !SetThreadDesktop(hDesktop)) return;
                form = create();
                form.HandleCreated += (_, _) => ready.Set();
                Application.Run(form);
            }
            catch { form = null; }
            finally
            {
                // ready is also set here, so a failed open or a throwing create() releases the
                // caller at once instead of after five seconds.
                ready.Set();
                if (hDesktop != IntPtr.Zero) CloseDesktop(hDesktop);
            }
        }) { IsBackground = true, Name = "Torvizo: fascia " + desktopName };
        // Windows Forms needs an STA thread for its message loop and for OLE features such as the
        // clipboard.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // On timeout, whatever is in form at that moment is returned: possibly null, or a form
        // whose handle does not exist yet.
        ready.Wait(TimeSpan.FromSeconds(5));
        return form;
    }
}
