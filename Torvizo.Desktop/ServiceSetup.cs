using System.Diagnostics;

namespace Torvizo.Desktop;

/// <summary>
/// Registra il servizio di Windows che all'avvio del PC esegue "&lt;programma&gt; --servizio", e lo
/// (ri)avvia, con sc.exe. Se qualcosa non va lancia un errore col messaggio dello strumento.
/// </summary>
internal static class ServiceSetup
{
    public const string Name = "TorvizoHelper";

    public static void Install(string exePath)
    {
        var binPath = $"binPath= \"\\\"{exePath}\\\" --servizio\" start= auto";
        // Già registrato (aggiornamento o nuova configurazione): si aggiorna e si riavvia.
        if (Sc("query " + Name).Code == 0)
        {
            Check(Sc($"config {Name} {binPath}"));
            Sc("stop " + Name);
            for (var i = 0; i < 60 && !Sc("query " + Name).Output.Contains("STOPPED"); i++)
                Thread.Sleep(500);
        }
        else
        {
            Check(Sc($"create {Name} {binPath} DisplayName= \"Torvizo Helper\""));
        }
        Check(Sc("start " + Name));
    }

    private static void Check((int Code, string Output) result)
    {
        if (result.Code != 0)
            throw new InvalidOperationException(result.Output.Length > 0 ? result.Output : $"sc.exe: codice {result.Code}");
    }

    private static (int Code, string Output) Sc(string arguments)
    {
        var start = new ProcessStartInfo("sc.exe", arguments)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
        };
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output.Trim());
    }
}
