namespace Torvizo.Desktop;

/// <summary>
/// Registro locale delle sessioni: una riga con data e ora per ogni evento, in fondo al file.
/// Non lancia mai: un registro che non si scrive non deve fermare il programma.
/// </summary>
internal static class LocalSessionLog
{
    private static readonly object Gate = new();

    public static string FilePath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TorvizoHelper", "sessioni.log");

    public static void Write(string text)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {text}{Environment.NewLine}");
            }
        }
        catch
        {
        }
    }
}
