using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text.Json;
using Microsoft.Win32;
using Torvizo.Shared;

namespace Torvizo.Desktop;

/// <summary>
/// Il servizio di Windows (--servizio): finché gira, questo PC sta sul server col suo ID non
/// presidiato (l'app dell'utente allora mette in pausa la sua connessione), risponde all'app sul
/// canale, manda il rapporto della salute, i dati dal vivo e gli esiti dei comandi firmati. Le
/// sessioni non presidiate le apre l'agente (--agente), che il servizio avvia nella sessione della
/// console.
/// </summary>
internal sealed class AgentService : ServiceBase
{
    private readonly CancellationTokenSource _stop = new();
    private readonly HardwareSensors _sensors = new();
    private readonly List<HardwareSensors.Snapshot> _samples = [];
    private string? _serverUrl;
    private Task? _running;
    private UnattendedConfig _config = new();
    private ServerConnection _server;
    private HealthApi _api;
    private AgentCommands? _commands;
    private string? _commandsId;
    private UnattendedChallenge _challenge;
    private HealthTicket? _ticket;
    private DateTimeOffset _liveUntil;
    private (string Name, string? Message)? _supportRequest;
    // La richiesta salvata online (resta anche senza server) e il suo appuntamento.
    private readonly SupportApi _support = new(new AppSettings().SupportApiUrl ?? SupportApi.DefaultBaseUrl, null);
    private SupportApi.Created? _online;
    private DateTimeOffset? _appointment;
    // La sessione aperta dall'agente: lo segnala l'agente stesso sul canale.
    private string? _sessionTechnician;
    private TaskCompletionSource<AgentPipeClient.AgentStatus>? _waitingAgent;
    // L'agente avviato dal servizio.
    private nint _agentProcess;

    public AgentService(string? serverUrl = null)
    {
        ServiceName = ServiceSetup.Name;
        CanStop = true;
        CanShutdown = true;
        _serverUrl = serverUrl;
    }

    protected override void OnStart(string[] args) => _running = Task.Run(() => RunAsync(_stop.Token));

    protected override void OnStop()
    {
        _stop.Cancel();
        try { _running?.Wait(TimeSpan.FromSeconds(10)); } catch { }
    }

    protected override void OnShutdown() => OnStop();

    internal async Task RunAsync(CancellationToken stop)
    {
        LocalSessionLog.FilePath = UnattendedConfig.LogFilePath;
        UnattendedConfig.SecureFolder();
        _config = UnattendedConfig.Load() ?? new UnattendedConfig();
        if (_config.DeviceKey is null)
        {
            _config.DeviceKey = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            _config.Save();
        }
        _challenge = new UnattendedChallenge(_config);
        _api = new HealthApi(TicketAsync);
        _serverUrl ??= new AppSettings().EffectiveServerUrl;
        _server = new ServerConnection(_serverUrl, _config.DeviceKey, null);
        _server.Registered += () => _ = OnRegisteredAsync(stop);
        _server.IncomingRequest += (sessionId, viewerId, timeout, name) => _ = OnIncomingAsync(sessionId, viewerId, name);
        _server.AuthReceived += (sessionId, message) => _ = OnAuthAsync(sessionId, message);
        _server.LiveRequested += () => _ = SendLiveAsync(stop);
        _server.HealthConfigChanged += () => _ = SendReportAsync(stop);
        _server.CommandsPending += () => _ = RunCommandsAsync(stop);
        // Mai durante un'assistenza.
        _server.UpdateNow += () => { if (_sessionTechnician is null) _ = _commands?.UpdateNowAsync(stop); };
        LocalSessionLog.Write("Servizio avviato");

        _ = _server.ConnectAsync();
        var pipe = AgentPipeClient.ServeAsync(AnswerAsync, stop);
        // Con il driver dei sensori appena installato i sensori si riaprono, e lo trovano.
        _ = PawnIoSetup.EnsureInstalledAsync(stop).ContinueWith(t =>
        {
            if (t.Status == TaskStatus.RanToCompletion && t.Result) _sensors.Reopen();
        }, TaskScheduler.Default);
        try
        {
            // Un campione ogni 10 secondi, il rapporto ogni 15 minuti (il primo dopo il primo minuto),
            // l'appuntamento ogni 2 minuti.
            var nextReport = DateTimeOffset.UtcNow.AddMinutes(1);
            for (var tick = 0; !stop.IsCancellationRequested; tick++)
            {
                if (tick % 12 == 0)
                    await RefreshAppointmentAsync();
                StartAgent();
                var sample = _sensors.Read(storage: false);
                lock (_samples) _samples.Add(sample);
                if (DateTimeOffset.UtcNow >= nextReport)
                {
                    nextReport = DateTimeOffset.UtcNow.AddMinutes(HealthLimits.ReportMinutes);
                    await SendReportAsync(stop);
                }
                await Task.Delay(TimeSpan.FromSeconds(HealthLimits.SampleSeconds), stop);
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            try { await pipe; } catch { }
            if (_agentProcess != nint.Zero)
            {
                AnalysisRunner.TerminateProcess(_agentProcess, 0);
                AnalysisRunner.CloseHandle(_agentProcess);
            }
            try { await _server.DisposeAsync(); } catch { }
            _sensors.Dispose();
            LocalSessionLog.Write("Servizio fermato");
        }
    }

    private async Task OnRegisteredAsync(CancellationToken stop)
    {
        if (_server.MyId is { } id && id != _config.Id)
        {
            _config.Id = id;
            _ticket = null;
            _config.Save();
        }
        // Uno solo per ID: i comandi già presi in carico non ripartono dopo una riconnessione.
        if (_commands is null || _server.MyId != _commandsId)
        {
            _commandsId = _config.Id;
            _commands = new AgentCommands(_config.Id!, _api, r => _api.SendResultAsync(_config.Id!, r, stop), exit: () => Task.Run(Stop));
        }
        if (_supportRequest is { } request)
        {
            try { await _server.RequestSupportAsync(request.Name, request.Message); } catch { }
        }
        await RunCommandsAsync(stop);
    }

    /// <summary>Il permesso di questo PC: quello conservato finché vale, altrimenti uno nuovo dal server.</summary>
    private async Task<HealthTicket?> TicketAsync()
    {
        _ticket ??= HealthStorage.LoadTicket();
        if (_ticket is { } kept && kept.Scope == HealthLimits.DeviceScope(_config.Id ?? "")
            && kept.Expires > DateTimeOffset.UtcNow.AddDays(1).ToUnixTimeSeconds())
            return kept;
        if (await _server.GetHealthTicketAsync() is not { } fresh)
            return null;
        HealthStorage.SaveTicket(fresh);
        return _ticket = fresh;
    }

    private async Task RunCommandsAsync(CancellationToken stop)
    {
        try { if (_commands is not null) await _commands.FetchAndRunAsync(stop); }
        catch (Exception ex) when (!stop.IsCancellationRequested) { LocalSessionLog.Write("Comandi non scaricati: " + ex.Message); }
    }

    // ---- Salute ----------------------------------------------------------------------------

    private async Task SendReportAsync(CancellationToken stop)
    {
        if (_config.Id is not { } id)
            return;
        List<HardwareSensors.Snapshot> samples;
        lock (_samples)
        {
            samples = [.. _samples];
            _samples.Clear();
        }
        await SendOrQueueAsync(_api, id, BuildReport(samples), stop);
        await RunCommandsAsync(stop);
    }

    /// <summary>Prima i rapporti in coda, in ordine, poi quello nuovo; se qualcosa non parte, il nuovo va in coda.</summary>
    internal static async Task SendOrQueueAsync(HealthApi api, string deviceId, HealthReport report, CancellationToken stop)
    {
        try
        {
            foreach (var (file, queued) in HealthStorage.Queued())
            {
                await api.SendReportAsync(deviceId, queued, queued: true, stop);
                File.Delete(file);
            }
            await api.SendReportAsync(deviceId, report, queued: false, stop);
        }
        catch (Exception ex) when (!stop.IsCancellationRequested)
        {
            HealthStorage.Enqueue(report);
            LocalSessionLog.Write("Rapporto della salute in coda: " + ex.Message);
        }
    }

    internal HealthReport BuildReport(List<HardwareSensors.Snapshot> samples)
    {
        var snapshot = _sensors.Read(storage: true);
        float? Avg(Func<HardwareSensors.Snapshot, float?> value) =>
            samples.Select(value).Where(v => v is not null).DefaultIfEmpty(null).Average() is { } a ? MathF.Round(a, 1) : null;
        var temps = new HealthTemps(snapshot.Temps.Count > 0, snapshot.CpuTemp, Avg(s => s.CpuTemp), samples.Max(s => s.CpuTemp),
            samples.Max(s => s.GpuTemp), Avg(s => s.CpuLoad), Avg(s => s.RamPct));
        // La lettera senza i due punti ("C"): chi legge il rapporto li aggiunge.
        var volumes = DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady)
            .Select(d => new VolumeHealth(d.Name.TrimEnd('\\').TrimEnd(':'), d.VolumeLabel, Math.Round(d.TotalSize / 1e9, 1), Math.Round(d.AvailableFreeSpace / 1e9, 1)))
            .ToList();
        // Ogni parte dalla sua fonte di Windows; dove la fonte manca il valore resta sconosciuto ("" o null).
        const string CurrentVersion = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", Bios = @"HARDWARE\DESCRIPTION\System\BIOS";
        string RegistryText(string path, string name) => Inventario.Leggi(path, name).Trim();
        var pc = new PcInventory(Environment.MachineName,
            Read(() => Wmi(@"root\CIMV2", "SELECT UserName FROM Win32_ComputerSystem")?["UserName"] as string) ?? "",
            RegistryText(Bios, "SystemManufacturer"), RegistryText(Bios, "SystemProductName"),
            Read(() => Wmi(@"root\CIMV2", "SELECT SerialNumber FROM Win32_BIOS")?["SerialNumber"] as string)?.Trim() ?? "",
            RegistryText(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString"), HardwareSensors.TotalMemoryGb(),
            Analisi.NomeWindows(), RegistryText(CurrentVersion, "DisplayVersion"),
            int.TryParse(RegistryText(CurrentVersion, "CurrentBuildNumber"), out var build) ? build : 0, RegistryText(CurrentVersion, "EditionID"),
            // La licenza di Windows (il suo ApplicationID): 1 è attivata.
            Read(() => Wmi(@"root\CIMV2", "SELECT LicenseStatus FROM SoftwareLicensingProduct WHERE PartialProductKey IS NOT NULL"
                + " AND ApplicationID='55c92734-d682-4d71-983e-d6ec3f16059f'")?["LicenseStatus"]) is uint license ? license == 1 : null,
            // InstallDate: secondi dal 1970.
            Read(() => RegistryValue(CurrentVersion, "InstallDate")) is int installed ? DateTimeOffset.FromUnixTimeSeconds((uint)installed) : null,
            DateTimeOffset.Now - TimeSpan.FromMilliseconds(Environment.TickCount64));
        var programs = Read(() => new Inventario(() => false, _ => { }).Programmi()
            .Select(p => new InstalledProgram(p.Item2, p.Item3 == "" ? null : p.Item3, p.Item4 == "" ? null : p.Item4)).ToList());
        return new HealthReport(1, DateTimeOffset.UtcNow, "servizio " + typeof(AgentService).Assembly.GetName().Version, pc, temps,
            Disks(snapshot.Storage), volumes,
            Read(Battery), Read(Events) ?? new EventSummary(0, 0, 0, 0, []), Security(), Backup(), Updates(),
            programs is { Count: > 0 } ? programs : null);
    }

    /// <summary>Una lettura la cui fonte può mancare (altro sistema, niente permessi): il suo errore dà null.</summary>
    private static T Read<T>(Func<T> read)
    {
        try { return read(); }
        catch { return default!; }
    }

    /// <summary>Gli oggetti WMI che rispondono alla domanda.</summary>
    private static List<ManagementBaseObject> WmiAll(string scope, string query)
    {
        using var searcher = new ManagementObjectSearcher(scope, query);
        return searcher.Get().Cast<ManagementBaseObject>().ToList();
    }

    /// <summary>Il primo oggetto WMI che risponde alla domanda, o null.</summary>
    private static ManagementBaseObject? Wmi(string scope, string query) => WmiAll(scope, query).FirstOrDefault();

    /// <summary>
    /// Un elemento per disco dai dati di archiviazione di Windows (MSFT_PhysicalDisk) e dal pronostico di guasto del
    /// disco, con vita e temperatura dai sensori che lo chiamano con lo stesso nome; senza quei dati, i dischi dei sensori.
    /// </summary>
    private static List<DiskHealth> Disks(List<HardwareSensors.StorageInfo> sensors)
    {
        // Il pronostico è per istanza del driver, che si chiama come il PNPDeviceID del disco seguito da "_0".
        var failing = Read(() => WmiAll(@"root\WMI", "SELECT InstanceName, PredictFailure FROM MSStorageDriver_FailurePredictStatus")
            .ToDictionary(f => ((string)f["InstanceName"]).ToUpperInvariant(), f => (bool)f["PredictFailure"])) ?? [];
        var instances = Read(() => WmiAll(@"root\CIMV2", "SELECT Index, PNPDeviceID FROM Win32_DiskDrive")
            .ToDictionary(d => d["Index"].ToString(), d => ((string)d["PNPDeviceID"]).ToUpperInvariant() + "_0")) ?? [];
        var disks = Read(() => WmiAll(@"root\Microsoft\Windows\Storage",
            "SELECT DeviceId, FriendlyName, MediaType, BusType, HealthStatus, Size FROM MSFT_PhysicalDisk").Select(p =>
        {
            int Number(string name) => p[name] is ushort n ? n : -1;
            var name = (p["FriendlyName"] as string ?? "").Trim();
            var sensor = sensors.FirstOrDefault(s => string.Equals(s.Name.Trim(), name, StringComparison.OrdinalIgnoreCase));
            // BusType 17 è NVMe; MediaType 3 un disco meccanico, 4 un SSD; HealthStatus 0 sano, 1 avviso, 2 guasto.
            var media = Number("BusType") == 17 ? "NVMe" : Number("MediaType") switch { 3 => "HDD", 4 => "SSD", _ => "" };
            var health = Number("HealthStatus") switch { 0 => "ok", 1 => "attenzione", 2 => "guasto", _ => "" };
            bool? predict = instances.TryGetValue(p["DeviceId"] as string ?? "", out var instance) && failing.TryGetValue(instance, out var fails) ? fails : null;
            return new DiskHealth(name, media, health, predict, sensor?.LifePct, sensor?.TempC, p["Size"] is ulong size ? Math.Round(size / 1e9, 1) : 0);
        }).ToList());
        return disks is { Count: > 0 } ? disks : sensors.Select(d => new DiskHealth(d.Name, "", "", null, d.LifePct, d.TempC, 0)).ToList();
    }

    private static object? RegistryValue(string path, string name)
    {
        using var key = Registry.LocalMachine.OpenSubKey(path);
        return key?.GetValue(name);
    }

    /// <summary>Dal registro di sistema degli ultimi 7 giorni: schermate blu, spegnimenti improvvisi, errori dei dischi.</summary>
    private static EventSummary Events()
    {
        var since = DateTime.Now.AddDays(-7);
        var (blue, off, diskErrors, diskWarnings) = (0, 0, 0, 0);
        var recent = new List<EventItem>();
        using var log = new EventLog("System");
        for (var i = log.Entries.Count - 1; i >= 0; i--)
        {
            var e = log.Entries[i];
            if (e.TimeGenerated < since)
                break;
            var id = (int)(e.InstanceId & 0xFFFF);
            if (e.Source == "BugCheck" && id == 1001) blue++;
            else if (e.Source == "Microsoft-Windows-Kernel-Power" && id == 41 || e.Source == "EventLog" && id == 6008) off++;
            else if (e.Source == "disk" && e.EntryType == EventLogEntryType.Error) diskErrors++;
            else if (e.Source == "disk" && e.EntryType == EventLogEntryType.Warning) diskWarnings++;
            else continue;
            if (recent.Count < 20)
                recent.Add(new EventItem(e.TimeGenerated, e.Source, id, e.Message.Split('\n')[0].Trim()));
        }
        return new EventSummary(blue, off, diskErrors, diskWarnings, recent);
    }

    /// <summary>L'antivirus dal Centro sicurezza e da Windows Defender, il firewall dal registro, BitLocker del disco C:.</summary>
    private static SecurityHealth Security()
    {
        var av = Read(() => Wmi(@"root\SecurityCenter2", "SELECT displayName, productState FROM AntiVirusProduct"));
        // Nello stato del prodotto il bit 0x1000 è la protezione accesa.
        bool? on = av?["productState"] is uint state ? (state & 0x1000) != 0 : null;
        const string Firewall = @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\";
        var profiles = Read(() => new[] { "DomainProfile", "StandardProfile", "PublicProfile" }
            .Select(p => RegistryValue(Firewall + p, "EnableFirewall")).OfType<int>().ToList()) ?? [];
        var bitLocker = Read(() => Wmi(@"root\CIMV2\Security\MicrosoftVolumeEncryption",
            "SELECT ProtectionStatus FROM Win32_EncryptableVolume WHERE DriveLetter='C:'")?["ProtectionStatus"]) is uint protection
            ? protection == 1 : (bool?)null;
        // Windows Defender, se c'è: la protezione in tempo reale, le firme, la fine dell'ultima scansione veloce o completa.
        const string Defender = @"root\Microsoft\Windows\Defender";
        var defender = Read(() => Wmi(Defender,
            "SELECT RealTimeProtectionEnabled, AntivirusSignatureLastUpdated, QuickScanEndTime, FullScanEndTime FROM MSFT_MpComputerStatus"));
        DateTimeOffset? When(string name) => Read(() => defender?[name] is string at ? new DateTimeOffset(ManagementDateTimeConverter.ToDateTime(at)) : (DateTimeOffset?)null);
        // Le minacce degli ultimi 30 giorni non risolte: ThreatStatusID 1 è rilevata, da 100 in su un'azione non riuscita.
        var since = DateTime.Now.AddDays(-30);
        var threats = Read(() => WmiAll(Defender, "SELECT ThreatID, ThreatStatusID, InitialDetectionTime FROM MSFT_MpThreatDetection")
            .Where(t => Convert.ToInt32(t["ThreatStatusID"] ?? 0) is 1 or >= 100
                && t["InitialDetectionTime"] is string at && ManagementDateTimeConverter.ToDateTime(at) >= since)
            .Select(t => Convert.ToString(t["ThreatID"], CultureInfo.InvariantCulture)).Distinct().Count());
        return new SecurityHealth(av?["displayName"] as string, on, defender?["RealTimeProtectionEnabled"] as bool?,
            When("AntivirusSignatureLastUpdated"), new[] { When("QuickScanEndTime"), When("FullScanEndTime") }.Max(), threats,
            profiles.Count > 0 ? profiles.All(v => v == 1) : null, bitLocker);
    }

    /// <summary>Il backup di Windows dal suo registro eventi: 4 è un backup riuscito, un errore uno fallito.</summary>
    private static BackupHealth Backup()
    {
        var backup = Read(() =>
        {
            using var reader = new EventLogReader(new EventLogQuery("Microsoft-Windows-Backup", PathType.LogName) { ReverseDirection = true });
            BackupHealth? found = null;
            // Dal più recente fino al primo riuscito: un errore prima di lui è un backup fallito dopo l'ultimo riuscito.
            for (var e = reader.ReadEvent(); e is not null; e = reader.ReadEvent())
                using (e)
                {
                    found ??= new BackupHealth("Backup di Windows", null, false, null!);
                    if (e.Id == 4)
                        return found with { LastOk = e.TimeCreated };
                    if (e.Level == (byte)StandardEventLevel.Error)
                        found = found with { LastFailed = true };
                }
            return found;
        });
        return backup ?? new BackupHealth(null!, null, false, null!);
    }

    /// <summary>L'ultimo aggiornamento installato e il riavvio in sospeso; quanti ne aspettano resta non noto.</summary>
    private static UpdateHealth Updates()
    {
        var last = Read(() => WmiAll(@"root\CIMV2", "SELECT InstalledOn FROM Win32_QuickFixEngineering")
            .Select(q => DateTime.TryParse(q["InstalledOn"] as string, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : (DateTime?)null)
            .Max() is { } at ? new DateTimeOffset(at) : (DateTimeOffset?)null);
        var reboot = Read(() =>
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired");
            return key is not null;
        });
        return new UpdateHealth(last, null, reboot, DateTimeOffset.UtcNow);
    }

    /// <summary>La batteria, se c'è: la carica, e la capacità di oggi rispetto a quella di progetto (WMI).</summary>
    private static BatteryHealth? Battery()
    {
        var power = SystemInformation.PowerStatus;
        if (power.BatteryChargeStatus.HasFlag(BatteryChargeStatus.NoSystemBattery))
            return null;
        var capacity = Read(() => Wmi(@"root\WMI", "SELECT FullChargedCapacity FROM BatteryFullChargedCapacity")?["FullChargedCapacity"] is uint full
            && Wmi(@"root\WMI", "SELECT DesignedCapacity FROM BatteryStaticData")?["DesignedCapacity"] is uint design && design > 0
            ? (int)Math.Round(100.0 * full / design) : (int?)null);
        return new BatteryHealth(capacity, (int)Math.Round(power.BatteryLifePercent * 100));
    }

    /// <summary>I dati dal vivo ogni 2 secondi finché dura la richiesta del tecnico (30 secondi, rinnovabili).</summary>
    private async Task SendLiveAsync(CancellationToken stop)
    {
        var running = DateTimeOffset.UtcNow < _liveUntil;
        _liveUntil = DateTimeOffset.UtcNow.AddSeconds(HealthLimits.LiveLeaseSeconds);
        if (running)
            return;
        try
        {
            var (lastIn, lastOut, lastAt) = (NetBytes(true), NetBytes(false), DateTimeOffset.UtcNow);
            while (DateTimeOffset.UtcNow < _liveUntil && !stop.IsCancellationRequested)
            {
                var s = _sensors.Read(storage: false);
                var (bytesIn, bytesOut, at) = (NetBytes(true), NetBytes(false), DateTimeOffset.UtcNow);
                var seconds = Math.Max((at - lastAt).TotalSeconds, 0.1);
                await _server.SendLiveAsync(new LiveSensors(at, s.CpuTemp, s.CpuLoad, s.RamPct, s.GpuTemp,
                    Math.Round((bytesIn - lastIn) * 8 / 1000.0 / seconds, 1), Math.Round((bytesOut - lastOut) * 8 / 1000.0 / seconds, 1), s.Temps, s.Fans));
                (lastIn, lastOut, lastAt) = (bytesIn, bytesOut, at);
                await Task.Delay(HealthLimits.LiveIntervalMs, stop);
            }
        }
        catch (Exception ex) when (!stop.IsCancellationRequested) { LocalSessionLog.Write("Dati dal vivo interrotti: " + ex.Message); }
    }

    /// <summary>I byte ricevuti o mandati finora dalle schede di rete attive.</summary>
    private static long NetBytes(bool received)
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.OperationalStatus == OperationalStatus.Up)
                .Sum(n => received ? n.GetIPv4Statistics().BytesReceived : n.GetIPv4Statistics().BytesSent);
        }
        catch { return 0; }
    }

    // ---- Accesso non presidiato ------------------------------------------------------------

    /// <summary>Un tecnico chiede di collegarsi: con l'accesso attivo e l'agente pronto riceve la sfida, altrimenti un rifiuto.</summary>
    private async Task OnIncomingAsync(string sessionId, string viewerId, string? technicianName)
    {
        try
        {
            if (!_config.Enabled || _config.Key is null || _waitingAgent is null || _sessionTechnician is not null)
            {
                LocalSessionLog.Write("Richiesta di controllo rifiutata: accesso non presidiato spento o nessun utente collegato");
                await _server.RespondAsync(sessionId, false);
                return;
            }
            LocalSessionLog.Write("Richiesta di controllo non presidiato da " + HostSession.Describe(viewerId, technicianName));
            _pending[sessionId] = (viewerId, technicianName);
            await _server.SendAuthAsync(sessionId, _challenge.Challenge(sessionId));
        }
        catch (Exception ex) { LocalSessionLog.Write("Richiesta non gestita: " + ex.Message); }
    }

    private readonly Dictionary<string, (string ViewerId, string? Name)> _pending = [];

    private async Task OnAuthAsync(string sessionId, AuthMessage message)
    {
        try
        {
            var (open, reply) = _challenge.Answer(sessionId, message);
            if (reply is not null)
                await _server.SendAuthAsync(sessionId, reply);
            if (!_pending.Remove(sessionId, out var request) || !open)
                return;
            // L'agente nella sessione dell'utente prende il posto del servizio sul server (stessa
            // chiave, stesso ID: una connessione sola) e accetta la richiesta.
            LocalSessionLog.Write("Password corretta: l'agente apre la sessione");
            // Con un tecnico collegato la richiesta di assistenza è conclusa.
            _supportRequest = null;
            _online = null;
            _appointment = null;
            _sessionTechnician = request.Name ?? "ID " + MainForm.FormatId(request.ViewerId);
            _waitingAgent?.TrySetResult(Status() with
            {
                Sessione = sessionId, Spettatore = request.ViewerId, Chiave = _config.DeviceKey, Indirizzo = _serverUrl
            });
        }
        catch (Exception ex) { LocalSessionLog.Write("Risposta non gestita: " + ex.Message); }
    }

    /// <summary>Con l'accesso attivo e nessun agente collegato né in vita, ne avvia uno.</summary>
    private void StartAgent()
    {
        if (!_config.Enabled || _waitingAgent is not null || _sessionTechnician is not null)
            return;
        if (_agentProcess != nint.Zero)
        {
            if (AnalysisRunner.WaitForSingleObject(_agentProcess, 0) != 0)
                return; // ancora in vita: si sta collegando
            AnalysisRunner.CloseHandle(_agentProcess);
            _agentProcess = nint.Zero;
        }
        try
        {
            _agentProcess = UnattendedAgent.StartInConsoleSession();
            if (_agentProcess != nint.Zero)
                LocalSessionLog.Write("Agente avviato nella sessione della console");
        }
        catch (Win32Exception ex) { LocalSessionLog.Write("Agente non avviato: " + ex.Message); }
    }

    // ---- Canale con l'app e l'agente --------------------------------------------------------

    private AgentPipeClient.AgentStatus Status(string? error = null) => new(error is null, _server.MyId ?? _config.Id,
        _sessionTechnician is not null, _sessionTechnician, _supportRequest is not null || _online is not null, _appointment,
        _server.IsConnected, error);

    private async Task RefreshAppointmentAsync()
    {
        if (_online is not { } online)
            return;
        try
        {
            var status = await _support.GetStatusAsync(online.Id, online.Token);
            if (status is null || status.Stato == "chiusa") (_online, _appointment) = (null, null);
            else _appointment = status.Appuntamento;
        }
        catch (SupportApiException) { } // senza rete si riprova al prossimo giro
    }

    private async Task<AgentPipeClient.AgentStatus> AnswerAsync(JsonElement request, Task closed)
    {
        string? Text(string name) => request.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        switch (Text("comando"))
        {
            case "stato":
                return Status();
            case "richiedi":
                if (Limits.CleanText(Text("nome"), Limits.MaxNameLength) is not { } name)
                    return Status("Scrivi il tuo nome.");
                var message = Limits.CleanText(Text("messaggio"), Limits.MaxMessageLength);
                // Come l'app: online (resta salvata anche senza rete) e dal vivo; basta una delle due.
                string? onlineError = null;
                try
                {
                    _online = await _support.CreateAsync(name, message, Text("preferenza"), Text("email"), _config.Id);
                    _appointment = null;
                }
                catch (SupportApiException ex) { onlineError = ex.Message; }
                string? liveError = "server non raggiungibile.";
                if (_server.IsConnected)
                {
                    try { liveError = await _server.RequestSupportAsync(name, message); }
                    catch (Exception ex) { liveError = "Errore di comunicazione con il server: " + ex.Message; }
                }
                if (liveError is null)
                    _supportRequest = (name, message);
                return onlineError is null || liveError is null ? Status() : Status("La richiesta non è partita: " + onlineError);
            case "annulla":
                _supportRequest = null;
                _appointment = null;
                try { await _server.CancelSupportAsync(); } catch { }
                if (_online is { } online)
                {
                    _online = null;
                    try { await _support.CancelAsync(online.Id, online.Token); }
                    catch (SupportApiException) { } // scade da sola
                }
                return Status();
            case "interrompi":
                if (_sessionTechnician is null || _waitingAgent is null)
                    return Status("Nessuna sessione in corso.");
                _waitingAgent.TrySetResult(Status() with { Assistenza = false });
                return Status() with { Assistenza = false };
            case "attendi":
                // L'agente aspetta qui la prossima sessione, o durante una sessione la richiesta di
                // interromperla; dopo mezz'ora la domanda si rinnova.
                // Durante una sessione l'agente ha già preso l'ID sul server: il servizio lo lascia.
                if (_sessionTechnician is not null)
                    await _server.PauseAsync();
                var waiting = _waitingAgent = new TaskCompletionSource<AgentPipeClient.AgentStatus>(TaskCreationOptions.RunContinuationsAsynchronously);
                var first = await Task.WhenAny(waiting.Task, closed, Task.Delay(TimeSpan.FromMinutes(30)));
                if (first == closed && _waitingAgent == waiting)
                {
                    // L'agente se n'è andato senza "fine": il servizio lo dimentica e, se c'era una
                    // sessione, riprende l'ID sul server.
                    _waitingAgent = null;
                    if (_sessionTechnician is not null)
                    {
                        _sessionTechnician = null;
                        LocalSessionLog.Write("Agente scollegato: sessione non presidiata terminata");
                        _ = _server.ConnectAsync();
                    }
                }
                return first == waiting.Task ? waiting.Task.Result : Status();
            case "fine":
                // La sessione dell'agente è finita: il servizio riprende l'ID sul server.
                _sessionTechnician = null;
                _waitingAgent = null;
                LocalSessionLog.Write("Sessione non presidiata terminata");
                _ = _server.ConnectAsync();
                return Status();
            default:
                return Status("Comando sconosciuto.");
        }
    }
}
