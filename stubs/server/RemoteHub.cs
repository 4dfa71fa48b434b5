// Stand-in for the maker's server (not in this repository): the SignalR hub that the desktop program's
// ServerConnection talks to. State lives in memory for the run; sessions are relayed between the two sides.
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;
using Torvizo.Shared;

namespace Torvizo.ServerStub;

public sealed record Device(string Id, string ConnectionId, string Computer, string? Technician, string? Ip);

public sealed class Session(string id, string viewerId, string hostId)
{
    public string Id { get; } = id;
    public string ViewerId { get; } = viewerId;
    public string HostId { get; } = hostId;
    public bool Accepted { get; set; }
    public string Other(string id) => id == ViewerId ? HostId : ViewerId;
}

/// <summary>What the hub knows during the run: IDs, who is online, sessions, support requests, live watchers.</summary>
public sealed class HubState(StubSettings settings, Tickets tickets)
{
    public readonly object Gate = new();
    public StubSettings Settings { get; } = settings;
    public Tickets Tickets { get; } = tickets;
    public Dictionary<string, string> Ids { get; } = [];                  // device key -> ID
    public Dictionary<string, Device> Online { get; } = [];               // ID -> device
    public Dictionary<string, string> ByConnection { get; } = [];         // connection -> ID
    public Dictionary<string, Session> Sessions { get; } = [];
    public Dictionary<string, SupportRequestInfo> Support { get; } = [];  // ID -> request
    public Dictionary<string, Dictionary<string, DateTimeOffset>> Watchers { get; } = []; // ID -> watcher connection -> lease end

    public string NewId()
    {
        string id;
        do id = RandomNumberGenerator.GetInt32(100_000_000, 1_000_000_000).ToString();
        while (Ids.ContainsValue(id));
        return id;
    }

    public List<SupportRequestInfo> SupportList()
    {
        var cutoff = DateTimeOffset.UtcNow.AddHours(-Limits.SupportRequestHours);
        foreach (var old in Support.Where(s => s.Value.CreatedAt < cutoff).Select(s => s.Key).ToList())
            Support.Remove(old);
        return Support.Values.Select(r => r with { Busy = Sessions.Values.Any(s => s.Accepted && s.HostId == r.DeviceId) })
            .OrderBy(r => r.CreatedAt).ToList();
    }
}

public sealed class RemoteHub(HubState state, IHubContext<RemoteHub> context) : Hub
{
    private const string TechnicianGroup = "tecnici";

    private Device? Me()
    {
        lock (state.Gate)
            return state.ByConnection.TryGetValue(Context.ConnectionId, out var id) && state.Online.TryGetValue(id, out var d)
                && d.ConnectionId == Context.ConnectionId ? d : null;
    }

    private Device Technician() => Me() is { Technician: not null } me ? me : throw new HubException("Solo per i tecnici.");

    private IClientProxy? To(string deviceId)
    {
        lock (state.Gate)
            return state.Online.TryGetValue(deviceId, out var d) ? context.Clients.Client(d.ConnectionId) : null;
    }

    private string BaseUrl()
    {
        var request = Context.GetHttpContext()!.Request;
        return $"{request.Scheme}://{request.Host}";
    }

    public async Task<RegisterResult> Register(RegisterRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.DeviceKey))
            throw new HubException("Chiave del dispositivo mancante.");
        var code = request.TechnicianCode?.Trim() ?? "";
        var technician = code.Length > 0 ? state.Settings.Tecnici.GetValueOrDefault(code) : null;
        string id;
        lock (state.Gate)
        {
            if (!state.Ids.TryGetValue(request.DeviceKey, out id!))
                state.Ids[request.DeviceKey] = id = state.NewId();
            var ip = Context.GetHttpContext()?.Connection.RemoteIpAddress?.ToString();
            state.Online[id] = new Device(id, Context.ConnectionId, Limits.CleanText(request.ComputerName, Limits.MaxNameLength) ?? "", technician, ip);
            state.ByConnection[Context.ConnectionId] = id;
        }
        if (technician is not null) await Groups.AddToGroupAsync(Context.ConnectionId, TechnicianGroup);
        else await Groups.RemoveFromGroupAsync(Context.ConnectionId, TechnicianGroup);
        return new RegisterResult(id, technician!, code.Length > 0 && technician is null, state.Settings.SoloTecnici);
    }

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        List<(Session Session, string Other)> ended = [];
        bool supportChanged = false;
        lock (state.Gate)
        {
            foreach (var w in state.Watchers.Values) w.Remove(Context.ConnectionId);
            if (state.ByConnection.Remove(Context.ConnectionId, out var id)
                && state.Online.TryGetValue(id, out var d) && d.ConnectionId == Context.ConnectionId)
            {
                state.Online.Remove(id);
                supportChanged = state.Support.Remove(id);
                foreach (var s in state.Sessions.Values.Where(s => s.ViewerId == id || s.HostId == id).ToList())
                {
                    state.Sessions.Remove(s.Id);
                    if (s.Accepted) state.Support.Remove(s.HostId);
                    ended.Add((s, s.Other(id)));
                }
            }
        }
        foreach (var (s, other) in ended)
            if (To(other) is { } peer) await peer.SendAsync(HubMethods.SessionEnded, s.Id, "Il computer remoto si è scollegato.");
        if (supportChanged || ended.Count > 0) await NotifySupportAsync();
    }

    // ---- Richieste di controllo e sessione ----

    public async Task<ConnectResult> RequestConnection(string targetId)
    {
        var me = Me() ?? throw new HubException("Non registrato.");
        if (state.Settings.SoloTecnici && me.Technician is null)
            return new ConnectResult(false, null, "Per collegarsi ad altri computer serve il codice tecnico.");
        if (targetId == me.Id)
            return new ConnectResult(false, null, "Questo è l'ID di questo computer.");
        Session session;
        lock (state.Gate)
        {
            if (!state.Online.ContainsKey(targetId))
                return new ConnectResult(false, null, "Il computer con questo ID non è collegato.");
            session = new Session(Guid.NewGuid().ToString("N"), me.Id, targetId);
            state.Sessions[session.Id] = session;
        }
        await To(targetId)!.SendAsync(HubMethods.IncomingRequest, session.Id, me.Id, Limits.ConsentTimeoutSeconds, me.Technician);
        _ = ExpireAsync(session);
        return new ConnectResult(true, session.Id, null);
    }

    // Chi non risponde in tempo: la richiesta scade per entrambi.
    private async Task ExpireAsync(Session session)
    {
        await Task.Delay(TimeSpan.FromSeconds(Limits.ConsentTimeoutSeconds + 5));
        lock (state.Gate)
        {
            if (session.Accepted || !state.Sessions.Remove(session.Id)) return;
        }
        if (To(session.ViewerId) is { } viewer) await viewer.SendAsync(HubMethods.SessionRejected, session.Id, "Il computer remoto non ha risposto.");
        if (To(session.HostId) is { } host) await host.SendAsync(HubMethods.SessionEnded, session.Id, "Richiesta scaduta.");
    }

    public async Task<bool> RespondToRequest(string sessionId, bool accept)
    {
        var me = Me();
        Session? session;
        lock (state.Gate)
        {
            if (me is null || !state.Sessions.TryGetValue(sessionId, out session) || session.HostId != me.Id || session.Accepted)
                return false;
            if (accept) session.Accepted = true;
            else state.Sessions.Remove(sessionId);
        }
        if (To(session.ViewerId) is { } viewer)
        {
            if (accept) await viewer.SendAsync(HubMethods.SessionAccepted, sessionId);
            else await viewer.SendAsync(HubMethods.SessionRejected, sessionId, "Il cliente ha rifiutato la connessione.");
        }
        await NotifySupportAsync();
        return true;
    }

    public async Task EndSession(string sessionId)
    {
        var me = Me();
        Session? session;
        lock (state.Gate)
        {
            if (me is null || !state.Sessions.TryGetValue(sessionId, out session) || (session.HostId != me.Id && session.ViewerId != me.Id))
                return;
            state.Sessions.Remove(sessionId);
            // Assistenza data: la richiesta del cliente è chiusa (durante la sessione resta "in corso").
            if (session.Accepted) state.Support.Remove(session.HostId);
        }
        var reason = me.Id == session.ViewerId ? "Il tecnico ha chiuso la sessione." : "Il cliente ha interrotto la sessione.";
        if (To(session.Other(me.Id)) is { } peer) await peer.SendAsync(HubMethods.SessionEnded, sessionId, reason);
        await NotifySupportAsync();
    }

    /// <summary>The other side of a session the caller is in (accepted, unless pending is allowed), or null.</summary>
    private IClientProxy? Peer(string sessionId, bool fromHost, bool fromViewer, bool pending = false)
    {
        var me = Me();
        lock (state.Gate)
        {
            if (me is null || !state.Sessions.TryGetValue(sessionId, out var s) || (!s.Accepted && !pending)) return null;
            if (fromHost && s.HostId == me.Id) return To(s.ViewerId);
            if (fromViewer && s.ViewerId == me.Id) return To(s.HostId);
            return null;
        }
    }

    public Task SendFrame(string sessionId, long seq, byte[] packet)
        => Peer(sessionId, true, false)?.SendAsync(HubMethods.ReceiveFrame, sessionId, seq, packet) ?? Task.CompletedTask;

    public Task AckFrame(string sessionId, long seq, bool needKeyframe)
        => Peer(sessionId, false, true)?.SendAsync(HubMethods.ReceiveFrameAck, sessionId, seq, needKeyframe) ?? Task.CompletedTask;

    public Task SendInput(string sessionId, JsonElement input)
        => Peer(sessionId, false, true)?.SendAsync(HubMethods.ReceiveInput, sessionId, input) ?? Task.CompletedTask;

    public Task SendControl(string sessionId, JsonElement message)
        => Peer(sessionId, true, true)?.SendAsync(HubMethods.ReceiveControl, sessionId, message) ?? Task.CompletedTask;

    // L'accesso non presidiato si negozia prima dell'accettazione.
    public Task SendAuth(string sessionId, JsonElement message)
        => Peer(sessionId, true, true, pending: true)?.SendAsync(HubMethods.ReceiveAuth, sessionId, message) ?? Task.CompletedTask;

    public FileTicket? GetFileTicket(string sessionId, string id)
    {
        if (Peer(sessionId, true, true) is null || id.Length is 0 or > 64 || !id.All(char.IsAsciiLetterOrDigit))
            return null;
        var prefix = sessionId + "-" + id;
        var expires = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds();
        return new FileTicket(BaseUrl() + "/file", prefix, expires, state.Tickets.Sign(Tickets.FileMessage(prefix, expires)));
    }

    // ---- Richieste di assistenza ----

    public async Task<string?> RequestSupport(string name, string? message)
    {
        var me = Me();
        if (me is null) return "Non registrato.";
        var cleanName = Limits.CleanText(name, Limits.MaxNameLength);
        if (cleanName is null) return "Manca il nome.";
        lock (state.Gate)
        {
            var created = state.Support.TryGetValue(me.Id, out var old) ? old.CreatedAt : DateTimeOffset.UtcNow;
            state.Support[me.Id] = new SupportRequestInfo(me.Id, cleanName, me.Computer,
                Limits.CleanText(message, Limits.MaxMessageLength)!, created, false, me.Ip);
        }
        await NotifySupportAsync();
        return null;
    }

    public async Task CancelSupport()
    {
        bool removed;
        lock (state.Gate) removed = Me() is { } me && state.Support.Remove(me.Id);
        if (removed) await NotifySupportAsync();
    }

    public List<SupportRequestInfo> GetSupportRequests()
    {
        Technician();
        lock (state.Gate) return state.SupportList();
    }

    private Task NotifySupportAsync()
    {
        List<SupportRequestInfo> list;
        lock (state.Gate) list = state.SupportList();
        return context.Clients.Group(TechnicianGroup).SendAsync(HubMethods.SupportRequestsChanged, list);
    }

    // ---- Cura del PC ----

    public HealthTicket? GetHealthTicket()
        => Me() is { } me ? state.Tickets.Health(BaseUrl(), HealthLimits.DeviceScope(me.Id), TimeSpan.FromDays(HealthLimits.DeviceTicketDays)) : null;

    public HealthTicket? GetTechnicianHealthTicket()
        => Me() is { Technician: not null } ? state.Tickets.Health(BaseUrl(), HealthLimits.TechnicianScope, TimeSpan.FromHours(HealthLimits.TechnicianTicketHours)) : null;

    public List<string> GetOnlineDevices(List<string> ids)
    {
        Technician();
        lock (state.Gate) return ids.Take(HealthLimits.MaxOnlineQuery).Where(state.Online.ContainsKey).Distinct().ToList();
    }

    public Task NotifyHealthChanged(string deviceId)
    {
        Technician();
        return To(deviceId)?.SendAsync(HubMethods.HealthConfigChanged) ?? Task.CompletedTask;
    }

    public async Task NotifyCommands(List<string> deviceIds)
    {
        Technician();
        foreach (var id in deviceIds.Distinct())
            if (To(id) is { } device) await device.SendAsync(HubMethods.CommandsPending);
    }

    public async Task<bool> WatchLive(string deviceId, bool on)
    {
        Technician();
        lock (state.Gate)
        {
            if (!on)
            {
                if (state.Watchers.TryGetValue(deviceId, out var w)) w.Remove(Context.ConnectionId);
                return true;
            }
            if (!state.Online.ContainsKey(deviceId)) return false;
            if (!state.Watchers.TryGetValue(deviceId, out var watchers)) state.Watchers[deviceId] = watchers = [];
            watchers[Context.ConnectionId] = DateTimeOffset.UtcNow.AddSeconds(HealthLimits.LiveLeaseSeconds);
        }
        await To(deviceId)!.SendAsync(HubMethods.LiveRequested);
        return true;
    }

    public async Task SendLive(JsonElement data)
    {
        var me = Me();
        if (me is null) return;
        List<string> to;
        lock (state.Gate)
        {
            if (!state.Watchers.TryGetValue(me.Id, out var w)) return;
            to = w.Where(x => x.Value > DateTimeOffset.UtcNow).Select(x => x.Key).ToList();
        }
        if (to.Count > 0) await context.Clients.Clients(to).SendAsync(HubMethods.ReceiveLive, me.Id, data);
    }

    // ---- Aggiornamenti ----

    public string RequestServerUpdate()
    {
        Technician();
        return "il server di prova non si aggiorna: nessuna versione nuova.";
    }

    public async Task<int> RequestUpdateNow(List<string>? ids)
    {
        var me = Technician();
        List<Device> devices;
        lock (state.Gate)
            devices = state.Online.Values.Where(d => d.Id != me.Id && (ids is null || ids.Contains(d.Id))).ToList();
        foreach (var d in devices)
            await context.Clients.Client(d.ConnectionId).SendAsync(HubMethods.UpdateNow);
        return devices.Count;
    }
}
