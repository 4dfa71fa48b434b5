using Torvizo.Shared;

namespace Torvizo.Desktop;

/// <summary>
/// L'agente (--agente), senza finestre, nella sessione dell'utente: aspetta dal servizio una
/// sessione non presidiata già accettata (password giusta), prende il posto del servizio sul server
/// con la stessa chiave e lo stesso ID, e mostra lo schermo al tecnico col banner. A sessione finita
/// lascia l'ID al servizio.
/// </summary>
internal sealed class UnattendedAgent : ApplicationContext
{
    public bool Started { get; }
    private volatile bool _exited;
    // Il thread dell'interfaccia: banner, appunti e cattura si creano lì (il resto gira a parte).
    private readonly Control _ui = new();

    public UnattendedAgent()
    {
        // Senza accesso non presidiato non c'è niente da aspettare.
        Started = UnattendedConfig.IsActiveForUsers();
        if (!Started)
            return;
        _ = _ui.Handle;
        _ = Task.Run(RunAsync);
    }

    private async Task RunAsync()
    {
        while (!_exited)
        {
            var answer = await AgentPipeClient.SendAsync(new { comando = "attendi" }, TimeSpan.FromMinutes(31));
            if (answer is null)
                await Task.Delay(TimeSpan.FromSeconds(10)); // servizio fermo: si riprova
            else if (answer is { Sessione: { } sessionId, Spettatore: { } viewerId, Chiave: { } key, Indirizzo: { } url })
                await RunSessionAsync(url, key, sessionId, viewerId, answer.Tecnico);
        }
    }

    protected override void ExitThreadCore()
    {
        _exited = true;
        base.ExitThreadCore();
    }

    private async Task RunSessionAsync(string url, string key, string sessionId, string viewerId, string? technicianName)
    {
        var server = new ServerConnection(url, key, null);
        var ended = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        HostSession? host = null;
        SessionBanner? banner = null;
        ClipboardSync? clipboard = null;
        FileTransfer? files = null;
        try
        {
            await Task.WhenAny(server.ConnectAsync(), Task.Delay(TimeSpan.FromSeconds(20)));
            if (!server.IsConnected || !await server.RespondAsync(sessionId, true))
            {
                LocalSessionLog.Write("Sessione non presidiata non avviata: la richiesta non era più valida");
                return;
            }
            var session = host = new HostSession(server, sessionId, viewerId, technicianName);
            server.FrameAcked += (s, seq, keyframe) => { if (s == sessionId) host.OnFrameAcked(seq, keyframe); };
            server.InputReceived += (s, input) => { if (s == sessionId) host.ApplyInput(input); };
            // Come in MainForm: i messaggi della sessione si trattano nel thread dell'interfaccia.
            server.ControlReceived += (s, message) => _ui.BeginInvoke((Action)(() =>
            {
                if (s != sessionId) return;
                switch (message.Kind)
                {
                    case "appunti": clipboard?.SetFromRemote(message.Text); break;
                    case "monitor": host.SelectMonitor(message.Number); break;
                    case "qualita": host.SetQuality(message.Number); break;
                    case "capacita": host.SetCapabilities(message.Text); files?.OnPeerCapabilities(message.Text); break;
                    default: if (FileTransfer.IsFileKind(message.Kind)) files?.Handle(message); break;
                }
            }));
            server.SessionEnded += (s, reason) => { if (s == sessionId) ended.TrySetResult("Sessione terminata: " + reason); };
            server.ConnectionLost += () => ended.TrySetResult("Sessione terminata: connessione al server persa");
            LocalSessionLog.Write("Sessione non presidiata con " + host.ViewerDescription);
            _ui.Invoke((Action)(() =>
            {
                session.Start();
                banner = new SessionBanner(technicianName ?? "ID " + Torvizo.Desktop.MainForm.FormatId(viewerId));
                banner.StopRequested += () => ended.TrySetResult("Sessione interrotta dal cliente");
                clipboard = new ClipboardSync(text => host.SendControlAsync(new ControlMessage("appunti", text)));
                files = new FileTransfer(m => host.SendControlAsync(m), isHost: true, null, id => server.GetFileTicketAsync(sessionId, id));
                _ = host.SendControlAsync(new ControlMessage("capacita", "file-r2"));
                var shown = banner;
                files.Activity += note => { LocalSessionLog.Write(note); shown.SetNote(note); };
                banner.Show();
            }));

            // Il servizio risponde a "attendi" quando l'app chiede di interrompere.
            var stopAsked = AgentPipeClient.SendAsync(new { comando = "attendi" }, TimeSpan.FromMinutes(31));
            while (!ended.Task.IsCompleted)
            {
                if (await Task.WhenAny(ended.Task, stopAsked) == stopAsked)
                {
                    if (await stopAsked is { Assistenza: false }) ended.TrySetResult("Sessione interrotta dal cliente");
                    else stopAsked = AgentPipeClient.SendAsync(new { comando = "attendi" }, TimeSpan.FromMinutes(31));
                }
            }
            var reason = await ended.Task;
            LocalSessionLog.Write(reason);
            if (reason.StartsWith("Sessione interrotta"))
            {
                try { await server.EndSessionAsync(sessionId); } catch { }
            }
        }
        catch (Exception ex) { LocalSessionLog.Write("Sessione non presidiata interrotta: " + ex.Message); }
        finally
        {
            _ui.Invoke((Action)(() =>
            {
                host?.Stop();
                clipboard?.Dispose();
                files?.Dispose();
                banner?.CloseBanner();
            }));
            try { await server.DisposeAsync(); } catch { }
            await AgentPipeClient.SendAsync(new { comando = "fine" }, TimeSpan.FromSeconds(30));
        }
    }
}
