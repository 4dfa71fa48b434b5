using System.Diagnostics;
using System.Net.Sockets;

namespace Torvizo.Desktop;

/// <summary>
/// Il server installato con il programma, nella cartella "server" accanto a lui: si avvia solo
/// se l'indirizzo è questo PC e nessuno risponde sulla sua porta, e alla fine si ferma solo
/// quello avviato da questa istanza.
/// </summary>
internal static class LocalServer
{
    private static Process? _started;

    private static string Executable => Path.Combine(AppContext.BaseDirectory, "server",
        Path.DirectorySeparatorChar == '\\' ? "TorvizoServer.exe" : "TorvizoServer");

    public static void EnsureRunning(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || !uri.IsLoopback || Answers(uri) || !File.Exists(Executable))
            return;
        try
        {
            _started = Process.Start(new ProcessStartInfo(Executable, "--urls " + uri.GetLeftPart(UriPartial.Authority))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(Executable)!,
            });
        }
        catch { return; } // Senza server locale la finestra dice da sola che non si collega.

        // Al massimo 20 secondi: poi la connessione del programma riprova da sola.
        var until = Environment.TickCount64 + 20_000;
        while (_started is { HasExited: false } && !Answers(uri) && Environment.TickCount64 < until)
            Thread.Sleep(250);
    }

    public static void StopIfStartedByUs()
    {
        var process = _started;
        _started = null;
        if (process is null) return;
        try { if (!process.HasExited) { process.Kill(); process.WaitForExit(5000); } } catch { }
        process.Dispose();
    }

    private static bool Answers(Uri uri)
    {
        try
        {
            using var client = new TcpClient();
            return client.ConnectAsync(uri.Host, uri.Port).Wait(1000) && client.Connected;
        }
        catch { return false; }
    }
}
