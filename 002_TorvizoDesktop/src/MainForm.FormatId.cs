namespace Torvizo.Desktop;

// Spostato qui finché MainForm.cs non entra nella build: torna al suo posto con MainForm.
public sealed partial class MainForm
{
    /// <summary>"452 836 172" dalle 9 cifre nude.</summary>
    public static string FormatId(string? id) => id?.Length == 9 ? $"{id[..3]} {id[3..6]} {id[6..]}" : id ?? "--- --- ---";
}
