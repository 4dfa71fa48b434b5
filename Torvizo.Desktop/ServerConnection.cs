using Microsoft.AspNetCore.SignalR.Client;
using Torvizo.Shared;

namespace Torvizo.Desktop;

/// <summary>
/// La connessione del programma al suo server (hub SignalR): registrazione con l'ID, richieste di controllo,
/// inoltro della sessione, assistenza e Cura del PC. Gli eventi arrivano dal thread della connessione.
/// </summary>
public sealed class ServerConnection : IAsyncDisposable
{
    private readonly HubConnection _hub;
    private readonly string _deviceKey;
    private string? _technicianCode;
    private Task? _connecting;
    private volatile bool _registered;
    // Pausa o chiusura volute: la caduta della connessione allora non è una perdita.
    private volatile bool _stopped;

    public string? MyId { get; private set; }
    /// <summary>Null when the server did not accept a technician code.</summary>
    public string? TechnicianName { get; private set; }
    public bool TechnicianCodeRejected { get; private set; }
    public bool OnlyTechniciansCanConnect { get; private set; }
    public bool IsConnected => _registered && _hub.State == HubConnectionState.Connected;

    public event Action<string>? StatusChanged;
    public event Action? Registered;
    public event Action<string, string, int, string?>? IncomingRequest;
    public event Action<string>? SessionAccepted;
    public event Action<string, string>? SessionRejected;
    public event Action<string, string>? SessionEnded;
    public event Action<List<SupportRequestInfo>>? SupportRequestsChanged;
    public event Action<string, ControlMessage>? ControlReceived;
    public event Action<string, AuthMessage>? AuthReceived;
    public event Action? ConnectionLost;
    public event Action<string, long, byte[]>? FrameReceived;
    public event Action<string, long, bool>? FrameAcked;
    public event Action<string, InputEvent>? InputReceived;
    public event Action<string, LiveSensors>? LiveReceived;
    // Lato PC del cliente (servizio).
    public event Action? LiveRequested;
    public event Action? HealthConfigChanged;
    public event Action? CommandsPending;
    public event Action? UpdateNow;

    public ServerConnection(string url, string deviceKey, string? technicianCode)
    {
        _deviceKey = deviceKey;
        _technicianCode = technicianCode;
        _hub = new HubConnectionBuilder()
            .WithUrl(url.TrimEnd('/') + HubPaths.Remote)
            .WithAutomaticReconnect(new RetryForever())
            .Build();

        _hub.On<string, string, int, string?>(HubMethods.IncomingRequest, (s, v, t, n) => IncomingRequest?.Invoke(s, v, t, n));
        _hub.On<string>(HubMethods.SessionAccepted, s => SessionAccepted?.Invoke(s));
        _hub.On<string, string>(HubMethods.SessionRejected, (s, r) => SessionRejected?.Invoke(s, r));
        _hub.On<string, string>(HubMethods.SessionEnded, (s, r) => SessionEnded?.Invoke(s, r));
        _hub.On<List<SupportRequestInfo>>(HubMethods.SupportRequestsChanged, l => SupportRequestsChanged?.Invoke(l));
        _hub.On<string, ControlMessage>(HubMethods.ReceiveControl, (s, m) => ControlReceived?.Invoke(s, m));
        _hub.On<string, AuthMessage>(HubMethods.ReceiveAuth, (s, m) => AuthReceived?.Invoke(s, m));
        _hub.On<string, long, byte[]>(HubMethods.ReceiveFrame, (s, n, p) => FrameReceived?.Invoke(s, n, p));
        _hub.On<string, long, bool>(HubMethods.ReceiveFrameAck, (s, n, k) => FrameAcked?.Invoke(s, n, k));
        _hub.On<string, InputEvent>(HubMethods.ReceiveInput, (s, i) => InputReceived?.Invoke(s, i));
        _hub.On<string, LiveSensors>(HubMethods.ReceiveLive, (d, l) => LiveReceived?.Invoke(d, l));
        _hub.On(HubMethods.LiveRequested, () => LiveRequested?.Invoke());
        _hub.On(HubMethods.HealthConfigChanged, () => HealthConfigChanged?.Invoke());
        _hub.On(HubMethods.CommandsPending, () => CommandsPending?.Invoke());
        _hub.On(HubMethods.UpdateNow, () => UpdateNow?.Invoke());

        _hub.Reconnecting += _ =>
        {
            _registered = false;
            StatusChanged?.Invoke("Connessione al server persa: nuovo tentativo...");
            ConnectionLost?.Invoke();
            return Task.CompletedTask;
        };
        _hub.Reconnected += async _ =>
        {
            try { await RegisterAsync(); }
            catch (Exception ex) { StatusChanged?.Invoke("Registrazione non riuscita: " + ex.Message); }
        };
        _hub.Closed += _ =>
        {
            _registered = false;
            if (!_stopped)
            {
                ConnectionLost?.Invoke();
                ConnectAsync();
            }
            return Task.CompletedTask;
        };
    }

    /// <summary>
    /// Si collega e si registra; finché il server non risponde riprova da solo. Non lancia: l'esito arriva con StatusChanged.
    /// </summary>
    public Task ConnectAsync()
    {
        _stopped = false;
        // Una sola prova alla volta: MainForm può chiamarla di nuovo mentre la prima è in corso.
        return _connecting is { IsCompleted: false } running ? running : _connecting = ConnectLoopAsync();
    }

    private async Task ConnectLoopAsync()
    {
        while (!_stopped && _hub.State == HubConnectionState.Disconnected)
        {
            StatusChanged?.Invoke("Connessione al server...");
            try
            {
                await _hub.StartAsync();
                await RegisterAsync();
                return;
            }
            catch (Exception) when (!_stopped)
            {
                StatusChanged?.Invoke("Server non raggiungibile: nuovo tentativo tra poco...");
                try { await _hub.StopAsync(); } catch { }
                await Task.Delay(TimeSpan.FromSeconds(5));
            }
            catch (Exception) { return; }
        }
    }

    private async Task RegisterAsync()
    {
        var result = await _hub.InvokeAsync<RegisterResult>(HubMethods.Register,
            new RegisterRequest(_deviceKey, _technicianCode ?? "", Environment.MachineName));
        MyId = result.Id;
        TechnicianName = string.IsNullOrEmpty(result.TechnicianName) ? null : result.TechnicianName;
        TechnicianCodeRejected = result.TechnicianCodeRejected;
        OnlyTechniciansCanConnect = result.OnlyTechniciansCanConnect;
        _registered = true;
        StatusChanged?.Invoke("Pronto");
        Registered?.Invoke();
    }

    /// <summary>Lascia il server (l'ID passa al servizio) finché ConnectAsync non lo riprende.</summary>
    public async Task PauseAsync()
    {
        _stopped = true;
        _registered = false;
        await _hub.StopAsync();
        StatusChanged?.Invoke("Connessione in pausa");
    }

    public async ValueTask DisposeAsync()
    {
        _stopped = true;
        _registered = false;
        await _hub.DisposeAsync();
    }

    /// <summary>Registra di nuovo con il nuovo codice (null: nessun codice).</summary>
    public async Task SetTechnicianCodeAsync(string? code)
    {
        _technicianCode = code;
        if (_hub.State == HubConnectionState.Connected)
            await RegisterAsync();
    }

    // ---- Richieste di controllo e sessione ----

    /// <summary>False when the request no longer exists (expired or ended).</summary>
    public Task<bool> RespondAsync(string sessionId, bool accept)
        => _hub.InvokeAsync<bool>(HubMethods.RespondToRequest, sessionId, accept);

    public Task<ConnectResult> RequestConnectionAsync(string targetId)
        => _hub.InvokeAsync<ConnectResult>(HubMethods.RequestConnection, targetId);

    public Task EndSessionAsync(string sessionId) => _hub.InvokeAsync(HubMethods.EndSession, sessionId);

    public Task SendAuthAsync(string sessionId, AuthMessage message) => _hub.InvokeAsync(HubMethods.SendAuth, sessionId, message);

    public Task SendFrameAsync(string sessionId, long seq, byte[] packet) => _hub.SendAsync(HubMethods.SendFrame, sessionId, seq, packet);

    public Task AckFrameAsync(string sessionId, long seq, bool needKeyframe) => _hub.SendAsync(HubMethods.AckFrame, sessionId, seq, needKeyframe);

    public Task SendInputAsync(string sessionId, InputEvent input) => _hub.SendAsync(HubMethods.SendInput, sessionId, input);

    public Task SendControlAsync(string sessionId, ControlMessage message) => _hub.SendAsync(HubMethods.SendControl, sessionId, message);

    /// <summary>Il permesso per le parti di un file sul deposito esterno; null se il server non lo dà.</summary>
    public Task<FileTicket?> GetFileTicketAsync(string sessionId, string id)
        => _hub.InvokeAsync<FileTicket?>(HubMethods.GetFileTicket, sessionId, id);

    // ---- Richieste di assistenza ----

    /// <summary>The server's error text, or null when the request is live.</summary>
    public Task<string?> RequestSupportAsync(string name, string? message)
        => _hub.InvokeAsync<string?>(HubMethods.RequestSupport, name, message);

    public Task CancelSupportAsync() => _hub.InvokeAsync(HubMethods.CancelSupport);

    public Task<List<SupportRequestInfo>> GetSupportRequestsAsync()
        => _hub.InvokeAsync<List<SupportRequestInfo>>(HubMethods.GetSupportRequests);

    // ---- Cura del PC ----

    /// <summary>Il permesso del tecnico per i rapporti; null se il server non lo dà o non risponde.</summary>
    public Task<HealthTicket?> GetTechnicianHealthTicketAsync() => TryInvokeAsync<HealthTicket?>(HubMethods.GetTechnicianHealthTicket, null);

    /// <summary>Il permesso di questo PC per i suoi rapporti; null se il server non lo dà o non risponde.</summary>
    public Task<HealthTicket?> GetHealthTicketAsync() => TryInvokeAsync<HealthTicket?>(HubMethods.GetHealthTicket, null);

    /// <summary>The subset of the given IDs that is online now.</summary>
    public Task<List<string>> GetOnlineDevicesAsync(List<string> ids)
        => _hub.InvokeAsync<List<string>>(HubMethods.GetOnlineDevices, ids);

    public Task NotifyHealthChangedAsync(string deviceId) => _hub.InvokeAsync(HubMethods.NotifyHealthChanged, deviceId);

    /// <summary>Tells the PCs that commands wait for them.</summary>
    public Task NotifyCommandsAsync(IEnumerable<string> deviceIds) => _hub.InvokeAsync(HubMethods.NotifyCommands, deviceIds.ToList());

    /// <summary>Starts or stops the live data of a PC; false when it is not online or the server is not reached.</summary>
    public Task<bool> WatchLiveAsync(string deviceId, bool on) => TryInvokeAsync(HubMethods.WatchLive, false, deviceId, on);

    public Task SendLiveAsync(LiveSensors data) => _hub.SendAsync(HubMethods.SendLive, data);

    // ---- Aggiornamenti ----

    /// <summary>The server's answer, or null when it is not reached or does not know the request.</summary>
    public Task<string?> RequestServerUpdateAsync() => TryInvokeAsync<string?>(HubMethods.RequestServerUpdate, null);

    /// <summary>How many PCs were told (all online ones when ids is null); -1 when the server was not reached.</summary>
    public Task<int> RequestUpdateNowAsync(List<string>? ids = null) => TryInvokeAsync(HubMethods.RequestUpdateNow, -1, ids);

    private async Task<T> TryInvokeAsync<T>(string method, T fallback, params object?[] args)
    {
        try { return await _hub.InvokeCoreAsync<T>(method, args); }
        catch { return fallback; }
    }

    // Dopo una caduta riprova per sempre: ogni 2 secondi all'inizio, poi ogni 10.
    private sealed class RetryForever : IRetryPolicy
    {
        public TimeSpan? NextRetryDelay(RetryContext context)
            => TimeSpan.FromSeconds(context.PreviousRetryCount < 5 ? 2 : 10);
    }
}
