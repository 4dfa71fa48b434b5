using System.Diagnostics;
using System.ServiceProcess;

namespace Torvizo.Desktop;

internal static class Program
{
    // Windows Forms richiede un thread Single Threaded Apartment.
    [STAThread]
    private static void Main(string[] args)
    {
        // Componente del programma: legge il PC e scrive il risultato. Niente interfaccia.
        if (args.Length >= 3 && args[0] == "--analisi")
        {
            // RunHere's result becomes the process exit code for the caller.
            Environment.ExitCode = AnalysisRunner.RunHere(args[1], args[2]);
            return;
        }

        // Dopo un aggiornamento si aspetta che il processo precedente (il suo id è il secondo
        // argomento) si sia chiuso, poi si prosegue con gli argomenti restanti.
        if (args.Length >= 2 && args[0] == "--dopo-aggiornamento")
        {
            // A non-numeric id skips the wait, but the two arguments are still dropped.
            if (int.TryParse(args[1], out var previousProcessId))
            {
                // At most 20 seconds; after that startup continues even if the old process is
                // still running. Under Mono WaitForExit and HasExited do not see the end of a
                // process this one did not start: it is over when GetProcessById no longer finds it.
                var until = DateTime.UtcNow.AddSeconds(20);
                try
                {
                    while (DateTime.UtcNow < until)
                        using (Process.GetProcessById(previousProcessId)) Thread.Sleep(200);
                }
                catch { /* già chiuso, o mai partito: avanti così */ }
            }
            // The remaining arguments go through the checks below, so this option can precede
            // --servizio, --agente or --installa-servizio.
            args = args.Skip(2).ToArray();
        }

        // Edizione cliente: con questo argomento gira come servizio di Windows.
        if (AppEdition.IsClient && args.Length >= 1 && args[0] == "--servizio")
        {
            // Run blocks until the service stops.
            ServiceBase.Run(new AgentService());
            return;
        }

        // Componente del programma: il lavoro di fondo dell'accesso non presidiato, senza
        // finestre.
        if (AppEdition.IsClient && args.Length >= 1 && args[0] == "--agente")
        {
            ApplicationConfiguration.Initialize();
            var agent = new UnattendedAgent();
            // If the agent did not start, the process ends without a message loop.
            if (agent.Started) Application.Run(agent);
            return;
        }

        // Installa il servizio (chiamato dall'installer). Si installa e si termina con un
        // codice d'uscita che l'installer controlla.
        if (AppEdition.IsClient && args.Length >= 1 && args[0] == "--installa-servizio")
        {
            try
            {
                // Prima la configurazione, poi il servizio: al suo primo avvio la trova già pronta.
                UnattendedConfig.SecureFolder();
                var config = UnattendedConfig.Load();
                // Con l'accesso non presidiato attivo nella configurazione, il file che lo
                // segnala deve esserci.
                if (config is { Enabled: true } && !File.Exists(UnattendedConfig.ActiveFilePath))
                    File.WriteAllText(UnattendedConfig.ActiveFilePath, "attivo");

                ServiceSetup.Install(Application.ExecutablePath);
                Environment.ExitCode = 0;
            }
            catch (Exception ex)
            {
                // The log file is pointed here only on failure, right before the one write.
                LocalSessionLog.FilePath = UnattendedConfig.LogFilePath;
                LocalSessionLog.Write("Installazione del servizio non riuscita: " + ex.Message);
                Environment.ExitCode = 1;
            }
            return;
        }

        // Apre la finestra di impostazione dell'accesso non presidiato, solo per gli
        // amministratori.
        if (AppEdition.IsClient && args.Length >= 1 && args[0] == "--non-presidiato")
        {
            ApplicationConfiguration.Initialize();
            if (!UnattendedConfig.IsAdministrator)
            {
                MessageBox.Show(
                    "Per cambiare l'accesso non presidiato servono i permessi di amministratore.",
                    AppEdition.Name,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }
            Application.Run(new UnattendedSetupForm());
            return;
        }

        // Avvio normale: una sola istanza per profilo; le successive passano le loro opzioni
        // alla prima e si chiudono.
        var startup = StartupOptions.Parse(args);
        var instance = new SingleInstance(startup.Profile);
        try
        {
            // Later instances forward and leave; the outer finally still releases the instance.
            if (!instance.IsFirst)
            {
                instance.ForwardToFirst(startup);
                return;
            }

            ApplicationConfiguration.Initialize();

            var settings = AppSettings.Load(startup.Profile);
            // Il server locale si avvia se serve e alla chiusura si ferma solo se l'ha
            // avviato questa istanza.
            LocalServer.EnsureRunning(settings.EffectiveServerUrl);
            try
            {
                var mainForm = new MainForm(settings, startup);
                // Listening starts only once the form is shown, so forwarded options never arrive
                // before its handle exists; the check below covers a form that is closing.
                mainForm.Shown += (_, _) => instance.Listen(forwarded =>
                {
                    if (mainForm.IsHandleCreated && !mainForm.IsDisposed)
                        mainForm.BeginInvoke(async () => await mainForm.HandleForwardedOptionsAsync(forwarded));
                });
                Application.Run(mainForm);
            }
            finally { LocalServer.StopIfStartedByUs(); }
        }
        finally { instance.Dispose(); }
    }
}
