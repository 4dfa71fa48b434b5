using System.Drawing;
using System.Windows.Forms;

namespace Torvizo.Desktop;

/// <summary>
/// Which edition of the program this build is: it decides which screens this build has.
/// </summary>
internal static class AppEdition
{
#if TECNICO
    public static readonly bool IsClient = false;
    public static readonly string Name = "LanroLin Tecnico";
    public static readonly string DefaultProfile = "default";
#else
    public static readonly bool IsClient = true;
    public static readonly string Name = "LanroLin";
    public static readonly string DefaultProfile = "cliente";
#endif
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
            return Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        }
        catch
        {
            return null;
        }
    }
}
