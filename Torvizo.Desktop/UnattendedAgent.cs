using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Torvizo.Shared;

namespace Torvizo.Desktop;

/// <summary>
/// L'agente (--agente), senza finestre, nella sessione dell'utente: aspetta dal servizio una
/// sessione non presidiata già accettata (password giusta), prende il posto del servizio sul server
/// con la stessa chiave e lo stesso ID, e mostra lo schermo al tecnico col banner. A sessione finita
/// lascia l'ID al servizio. Lo avvia il servizio nella sessione della console.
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
        // Il tecnico segue anche la richiesta dell'UAC sul desktop sicuro, non le schermate di accesso.
        DesktopSwitcher.Enabled = DesktopSwitcher.OnlyDefault = true;
        _ = _ui.Handle;
        _ = Task.Run(RunAsync);
    }

    private const uint MAXIMUM_ALLOWED = 0x02000000;
    private const int TokenSessionId = 12;

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(nint process, uint access, out nint token);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(nint token, uint access, nint attributes, int level, int type, out nint newToken);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool SetTokenInformation(nint token, int information, ref uint value, int length);

    /// <summary>
    /// Avvia l'agente nella sessione della console col token del servizio spostato in quella
    /// sessione (solo così raggiunge il desktop sicuro dell'UAC). Restituisce il processo, o zero
    /// se alla console non c'è nessuna sessione.
    /// </summary>
    public static nint StartInConsoleSession()
    {
        var session = AnalysisRunner.WTSGetActiveConsoleSessionId();
        if (session == uint.MaxValue)
            return nint.Zero;
        nint own = nint.Zero, token = nint.Zero;
        try
        {
            using var self = Process.GetCurrentProcess();
            if (!OpenProcessToken(self.Handle, MAXIMUM_ALLOWED, out own)
                || !DuplicateTokenEx(own, MAXIMUM_ALLOWED, nint.Zero, 2 /* SecurityImpersonation */, 1 /* TokenPrimary */, out token)
                || !SetTokenInformation(token, TokenSessionId, ref session, sizeof(uint)))
                throw new Win32Exception();
            var programma = typeof(UnattendedAgent).Assembly.Location;
            var startup = new AnalysisRunner.STARTUPINFO { cb = Marshal.SizeOf<AnalysisRunner.STARTUPINFO>(), lpDesktop = @"winsta0\default" };
            if (!AnalysisRunner.CreateProcessAsUser(token, programma, $"\"{programma}\" --agente", nint.Zero, nint.Zero, false, 0,
                nint.Zero, Path.GetDirectoryName(programma)!, ref startup, out var info))
                throw new Win32Exception();
            AnalysisRunner.CloseHandle(info.hThread);
            return info.hProcess;
        }
        finally
        {
            if (own != nint.Zero) AnalysisRunner.CloseHandle(own);
            if (token != nint.Zero) AnalysisRunner.CloseHandle(token);
        }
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
            host = new HostSession(server, sessionId, viewerId, technicianName);
            server.FrameAcked += (s, seq, keyframe) => { if (s == sessionId) host.OnFrameAcked(seq, keyframe); };
            server.InputReceived += (s, input) => { if (s == sessionId) host.ApplyInput(input); };
            // Come in MainForm: i messaggi della sessione si trattano nel thread dell'interfaccia.
            server.ControlReceived += (s, message) => _ui.BeginInvoke((Action)(() =>
            {
                if (s != sessionId) return;
                switch (message.Kind)
                {
                    case ControlKinds.Clipboard: clipboard?.SetFromRemote(message.Text); break;
                    case ControlKinds.SelectMonitor: host.SelectMonitor(message.Number); break;
                    case ControlKinds.Quality: host.SetQuality(message.Number); break;
                    case ControlKinds.Capabilities: host.SetCapabilities(message.Text); files?.OnPeerCapabilities(message.Text); break;
                    default: if (FileTransfer.IsFileKind(message.Kind)) files?.Handle(message); break;
                }
            }));
            server.SessionEnded += (s, reason) => { if (s == sessionId) ended.TrySetResult("Sessione terminata: " + reason); };
            server.ConnectionLost += () => ended.TrySetResult("Sessione terminata: connessione al server persa");
            LocalSessionLog.Write("Sessione non presidiata con " + host.ViewerDescription);
            _ui.Invoke((Action)(() =>
            {
                host.Start();
                banner = new SessionBanner(technicianName ?? "ID " + Torvizo.Desktop.MainForm.FormatId(viewerId));
                banner.StopRequested += () => ended.TrySetResult("Sessione interrotta dal cliente");
                clipboard = new ClipboardSync(text => host.SendControlAsync(new ControlMessage(ControlKinds.Clipboard, text)));
                files = new FileTransfer(m => host.SendControlAsync(m), isHost: true, null, id => server.GetFileTicketAsync(sessionId, id));
                _ = host.SendControlAsync(new ControlMessage(ControlKinds.Capabilities, FileTransfer.Capability));
                files.Activity += note => { LocalSessionLog.Write(note); banner.SetNote(note); };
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
