using System.Diagnostics;
using Torvizo.Shared;

namespace Torvizo.Desktop;

// Aggiornamento automatico dell'app del tecnico. Poco dopo l'avvio e poi ogni 4 ore si controlla il manifest
// pubblicato dal server. Quando esce una versione nuova, l'app si aggiorna da sola. Il controllo non può mai
// impedire all'app di partire: ogni errore si inghiotte e si riprova.
//
// Con dei collegamenti aperti, l'aggiornamento si rinvia a quando sono tutti chiusi.

internal sealed class TechnicianUpdater : IDisposable
{
    // Dove sta la copia installata dell'app del tecnico. Da qui si capisce quale app sostituire e come rilanciarla.
    public static string InstallFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs", "Torvizo Helper Server");

    private readonly System.Windows.Forms.Timer _timer = new();
    private readonly HttpClient _http = new()
    {
        // Se il manifest tace, non si aspetta in eterno.
        Timeout = TimeSpan.FromMinutes(10),
    };
    private readonly Func<bool> _busy;
    private readonly Action<string> _status;
    private SelfUpdate.Info? _pending;
    private bool _working;

    public TechnicianUpdater(Func<bool> busy, Action<string> status)
    {
        _busy = busy;
        _status = status;
        _http.DefaultRequestHeaders.UserAgent.ParseAdd($"TorvizoHelperTecnico/{Installed}");
    }

    // Versione normalizzata, la stessa che si confronta con quella del manifest.
    private static Version Installed =>
        SelfUpdate.Normalize(typeof(TechnicianUpdater).Assembly.GetName().Version ?? new Version(0, 0));

    private static string? Exe => Application.ExecutablePath;

    // Una copia di prova (dotnet run) fuori dalla cartella di installazione non va aggiornata.
    public static bool IsInstalledCopy => Exe is { } exe &&
        string.Equals(Path.GetDirectoryName(exe), InstallFolder, StringComparison.OrdinalIgnoreCase);

    public void Start()
    {
        // A test copy never starts the timer, so it never checks or installs automatically.
        if (!IsInstalledCopy) return;

        SelfUpdate.CleanupOld(Exe);

        // Il primo controllo arriva dopo 30 secondi, i successivi ogni quattro ore.
        _timer.Interval = 30_000;
        _timer.Tick += async (_, _) => await TickAsync();
        _timer.Start();
    }

    public async Task<string> CheckNowAsync()
    {
        if (!IsInstalledCopy)
            return "Questa è una copia di prova: si aggiorna con tools\\installa-tecnico.ps1.";
        if (_working)
            return "Controllo già in corso.";

        try
        {
            _pending = await SelfUpdate.CheckAsync(_http,
                "tecnico.json", SelfUpdate.TechnicianTag,
                Installed, CancellationToken.None);
        }
        catch (Exception ex)
        {
            return $"Controllo non riuscito: {ex.Message}";
        }

        if (_pending is null)
            return $"L'app è già all'ultima versione ({Installed}).";

        // Con collegamenti aperti si riprova tra un minuto, altrimenti il prossimo tick installa subito.
        if (_busy())
        {
            _timer.Interval = 60_000;
            return $"Versione {_pending.Version} pronta: si installa appena chiudi i collegamenti aperti.";
        }

        // A one-second interval lets the next tick install almost at once, and that tick checks
        // again for open connections.
        _timer.Interval = 1_000;
        return $"Aggiornamento alla versione {_pending.Version}: l'app si chiude e si riapre da sola tra pochi secondi.";
    }

    private async Task TickAsync()
    {
        // A WinForms timer keeps ticking during the await, so without this flag a second tick
        // could start another check or install while one is running.
        if (_working) return;
        _working = true;
        try
        {
            if (_pending is null)
            {
                // The interval is set before the check, so a failed check ends up at one hour
                // (from the catch) and a check that finds nothing stays at four hours. Four hours
                // is 14,400,000 ms, which fits in an int.
                _timer.Interval = (int)TimeSpan.FromHours(4).TotalMilliseconds;
                _pending = await SelfUpdate.CheckAsync(_http,
                    "tecnico.json", SelfUpdate.TechnicianTag,
                    Installed, CancellationToken.None);
                if (_pending is null) return;
            }

            if (_busy())
            {
                _timer.Interval = 60_000;
                _status($"Aggiornamento {_pending.Version} pronto: si installa quando chiudi i collegamenti.");
                return;
            }

            _status($"Aggiornamento alla versione {_pending.Version} in corso...");

            // Exe is not null here because ticks only run after Start has checked IsInstalledCopy.
            await SelfUpdate.InstallAsync(_http, _pending, Exe!, CancellationToken.None);

            LocalSessionLog.Write($"App del tecnico aggiornata alla versione {_pending.Version}");

            // Si rilancia la copia nuova passandole il pid di questa e gli argomenti originali, poi si chiude.
            var psi = new ProcessStartInfo(Exe!)
            {
                UseShellExecute = false,
                WorkingDirectory = InstallFolder,
            };
            psi.ArgumentList.Add("--dopo-aggiornamento");
            psi.ArgumentList.Add(Environment.ProcessId.ToString());
            // The first element is the program path, so only the real arguments are copied, after
            // the flag and the pid.
            foreach (var arg in Environment.GetCommandLineArgs().Skip(1))
                psi.ArgumentList.Add(arg);

            Process.Start(psi);
            Application.Exit();
        }
        catch (Exception ex)
        {
            // Dropping the pending version makes the next tick download the manifest again instead
            // of retrying stale data.
            _pending = null; // si riscarica: rete assente o manifest fuori sincrono
            _timer.Interval = (int)TimeSpan.FromHours(1).TotalMilliseconds;
            LocalSessionLog.Write($"Aggiornamento dell'app del tecnico non riuscito: {ex.Message}");
        }
        finally
        {
            // This also runs on the early returns, so the guard never stays set.
            _working = false;
        }
    }

    public void Dispose()
    {
        _timer.Dispose();
        _http.Dispose();
    }
}
