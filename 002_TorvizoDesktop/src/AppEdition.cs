using System.Drawing;
using System.Windows.Forms;

namespace Torvizo.Desktop;

/// <summary>
/// Which edition of the program this build is: it decides which screens this build has.
/// </summary>
internal static class AppEdition
{
    public static readonly bool IsClient = true;
    public static readonly string Name = "LanroLin";
    public static readonly string DefaultProfile = "cliente";
}

/// <summary>
/// The application icon. Extracted once from the executable so the notification-area icon
/// and the window icon are exactly the one on the file.
/// </summary>
internal static class AppIcon
{
    private static Icon? _icon;

    /// <summary>
    /// A failed extraction is not cached, so every read tries again and callers can still get null.
    /// </summary>
    public static Icon Value => _icon ??= TryLoad();

    private static Icon? TryLoad()
    {
        try
        {
            // ProcessPath can be null, so the path Windows Forms reports for the executable is
            // used instead.
            return Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? Application.ExecutablePath);
        }
        catch
        {
            return null;
        }
    }
}
