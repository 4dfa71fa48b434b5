/*
 * Shows one device's health in a window: a header with the status level, and tabs for live
 * sensors, problems, disks, security, inventory, 30-day history and commands. The constructor
 * builds the controls and subscribes to live packets from the ServerConnection. When the window is
 * shown, it draws the status it already has, asks for live data, starts a 10-second renewal timer
 * and then calls LoadAsync. LoadAsync fetches status, the latest report and history, and hands
 * them to UpdateStatus, ShowReport and ShowHistory. Live packets pass through OnLive to ShowLive
 * on the UI thread. Closing unsubscribes and stops the live feed.
 */
using System.Net.Http.Json;
using System.Windows.Forms;
using Torvizo.Shared;

namespace Torvizo.Desktop;

/// <summary>
/// Finestra di un PC: prima cosa in alto chiaro se funziona o non va (con i problemi
/// spiegati in parole semplici e ordinati dal più grave). Poi le schede con i dati tecnici:
/// dischi, sicurezza, inventario, programmi installati, storico e comandi. Riceve i dati
/// del tempo reale finché è aperta e da qui ci si può collegare al PC.
/// </summary>
sealed class PcDetailForm : Form
{
    readonly ServerConnection _server;
    readonly HealthApi _api;
    /// <summary>
    /// Awaited with the current DeviceId when the "Collegati" button is clicked.
    /// </summary>
    readonly Func<string, Task> _connect;      // apre il collegamento al PC
    /// <summary>
    /// Replaced by each UpdateStatus call, so DeviceId always reads the id from the most recent
    /// status.
    /// </summary>
    HealthStatus _status;
    /// <summary>PC a cui si riferisce questa finestra.</summary>
    public string DeviceId => _status.DeviceId;

    // --- intestazione «stato» ---
    readonly Label _title = new() { AutoSize = true, Font = new Font("Segoe UI", 13, FontStyle.Bold) };
    readonly Label _level = new() { AutoSize = true, Font = new Font("Segoe UI", 11, FontStyle.Bold), Margin = new(12, 6, 0, 0) };
    readonly Label _liveState = new() { AutoSize = true, ForeColor = Color.DimGray, Margin = new(0, 4, 0, 4) };
    readonly LineChart _liveTemp = new() { Dock = DockStyle.Fill, Unit = "°", EmptyText = "In attesa dei dati in tempo reale..." };
    readonly LineChart _liveLoad = new() { Dock = DockStyle.Fill, Unit = "%", FixedMin = 0, FixedMax = 100, EmptyText = "In attesa dei dati in tempo reale..." };
    /// <summary>
    /// These four series handles are created once in the constructor from the live charts; ShowLive
    /// only appends points to them and trims old ones.
    /// </summary>
    readonly LineChart.Series _cpuTemp;
    readonly LineChart.Series _gpuTemp;
    readonly LineChart.Series _cpuLoad;
    readonly LineChart.Series _ram;
    readonly Label _liveBig = new() { AutoSize = true, Font = new Font("Segoe UI", 12F) };
    readonly ListView _liveSensors = HealthUi.Details(("Sensore", 420), ("Valore", 100));
    /// <summary>
    /// Holds the default DateTime.MinValue until the first packet, so RenewLiveAsync's 15-second
    /// check treats "never received" as stale.
    /// </summary>
    DateTime _lastLive;       // arrivo dell'ultimo pacchetto di dati in diretta
    /// <summary>
    /// Stays null until ShowReport runs; the command panel's lambda reads it lazily, so it sees
    /// whichever report was shown last.
    /// </summary>
    HealthReport? _lastReport;  // l'ultimo rapporto, per la pagina "Gestione"

    /// <summary>
    /// Both peak labels receive the same text from ShowPeaks; only the history label also changes
    /// colour.
    /// </summary>
    readonly Label _peaksLive = new() { AutoSize = true, ForeColor = Color.FromArgb(55, 65, 81), Margin = new(0, 2, 0, 2) };
    readonly Label _peaksHistory = new() { AutoSize = true, Dock = DockStyle.Top, Padding = new(4, 4, 4, 6), Font = new Font("Segoe UI", 10.5F) };
    /// <summary>
    /// Live chart points older than this are dropped in ShowLive.
    /// </summary>
    static readonly TimeSpan LiveWindow = TimeSpan.FromMinutes(5);

    // --- scheda «Problemi» ---
    readonly ListView _problems = HealthUi.Details(("Livello", 90), ("Problema", 620));
    /// <summary>
    /// Filled by ShowReport from the report's recent events.
    /// </summary>
    readonly ListView _events = HealthUi.Details(("Quando", 130), ("Evento", 520), ("Origine", 160));

    /// <summary>
    /// I picchi in parole: il massimo di oggi e quello dei 30 giorni di storico,
    /// per la CPU e per la scheda video.
    /// </summary>
    void ShowPeaks(List<HealthPoint> points)
    {
        // The local calendar date is compared with each point's p.T converted to local time, so
        // "today" follows the viewer's time zone.
        var today = DateTime.Today;
        var day = points.Where(p => p.T.ToLocalTime().Date == today).ToList();
        // The second selector supplies the time of the peak; MaxBy falls back to p.T when it is
        // null.
        var cpuDay = MaxBy(day, p => p.Ct, p => p.Cta);
        var cpuAll = MaxBy(points, p => p.Ct, p => p.Cta);
        var gpuDay = MaxBy(day, p => p.Gt, p => p.Gta);
        var gpuAll = MaxBy(points, p => p.Gt, p => p.Gta);
        // The day list is a subset of points, so when both 30-day maxima are null the day maxima
        // are null too and one summary line is enough.
        if (cpuAll == null && gpuAll == null)
        {
            // Nessuna temperatura nello storico: una riga sola invece di tanti «n.d.».
            _peaksLive.Text = _peaksHistory.Text = "Temperature massime: nessun dato ancora (servono i sensori e almeno un rapporto).";
            return;
        }
        // Each peak is rounded to whole degrees; a CPU day peak of 71.4 at 14:05 becomes "71 °C
        // alle 14:05", and the 30-day parts also carry the day.
        var text = $"🌡 CPU: massima oggi {PeakStr(cpuDay, false)} · massima 30 giorni {PeakStr(cpuAll, true)}      " +
                   $"Scheda video: oggi {PeakStr(gpuDay, false)} · 30 giorni {PeakStr(gpuAll, true)}";
        _peaksLive.Text = _peaksHistory.Text = text;
        // The colour depends only on the CPU 30-day peak; with no CPU values it falls back to 0
        // and keeps the neutral colour.
        var extreme = cpuAll?.value ?? 0;
        _peaksHistory.ForeColor = extreme >= HealthLimits.CpuRed ? Color.Firebrick
                                  : extreme >= HealthLimits.CpuYellow ? Color.DarkGoldenrod
                                  : Color.FromArgb(55, 65, 81);
    }

    /// <summary>Il punto con il valore massimo della serie, con il suo orario (del PC).</summary>
    static (float value, DateTimeOffset at)? MaxBy(
        IEnumerable<HealthPoint> list, Func<HealthPoint, float?> value, Func<HealthPoint, DateTimeOffset?> at)
    {
        (float value, DateTimeOffset at)? best = null;
        // Points whose value is null are skipped, and the strict ">" keeps the earliest of several
        // equal maxima; an empty list returns null.
        foreach (var p in list)
            if (value(p) is float v && (best == null || v > best.Value.value))
                best = (v, at(p) ?? p.T);
        return best;
    }

    /// <summary>
    /// Null prints "n.d."; otherwise the value is rounded with no decimals and followed by the
    /// local time, with the date added only when withDay is true.
    /// </summary>
    static string PeakStr((float value, DateTimeOffset at)? peak, bool withDay)
        => peak == null ? "n.d."
           : $"{peak.Value.value:0} °C {(withDay ? peak.Value.at.ToLocalTime().ToString("'il' dd/MM 'alle' HH:mm")
                                                 : peak.Value.at.ToLocalTime().ToString("'alle' HH:mm"))}";
    // --- scheda "Dischi" ---
    readonly ListView _disks = HealthUi.Details(
        ("Disco", 260), ("Tipo", 60), ("Stato", 90), ("Vita SSD", 80), ("Temp.", 70), ("GB", 70));
    /// <summary>
    /// The "Libero %" column and the row colours are computed in ShowReport.
    /// </summary>
    readonly ListView _volumes = HealthUi.Details(
        ("Unità", 60), ("Etichetta", 160), ("Libero GB", 90), ("Totale GB", 90), ("Libero %", 80));

    // --- scheda "Sicurezza e aggiornamenti" ---
    readonly ListView _security = HealthUi.Details(("Voce", 260), ("Valore", 420));

    // --- scheda "Scheda PC" (hardware) e "Programmi" ---
    readonly ListView _inventory = HealthUi.Details(("Voce", 200), ("Valore", 480));
    /// <summary>
    /// Filled only when a report carries a program list.
    /// </summary>
    readonly ListView _programs = HealthUi.Details(("Programma", 360), ("Versione", 130), ("Produttore", 220));

    // --- scheda "Storico 30 giorni" ---
    readonly LineChart _historyTemp = new() { Dock = DockStyle.Fill, Unit = "°", EmptyText = "Nessuno storico ancora" };
    /// <summary>
    /// Fixed to 0–100 because the disk history series are plotted on a percentage axis.
    /// </summary>
    readonly LineChart _historyDisk = new() { Dock = DockStyle.Fill, Unit = "%", FixedMin = 0, FixedMax = 100, EmptyText = "Nessuno storico ancora" };

    /// <summary>
    /// Fires every 10 seconds once started in Shown; each tick calls RenewLiveAsync.
    /// </summary>
    readonly System.Windows.Forms.Timer _leaseTimer = new() { Interval = 10000 };

    /// <summary>
    /// Sets up the controls and event handlers but loads no data; loading waits for the Shown
    /// event.
    /// </summary>
    public PcDetailForm(ServerConnection server, HealthApi api, HealthStatus status,
                        Func<string, Task> connect)
    {
        _server = server; _api = api; _status = status; _connect = connect;
        // The window caption uses the status passed in; later UpdateStatus calls change the header
        // label but not this caption.
        Text = $"{status.Impostazioni.Cliente} - {status.Computer} ({MainForm.FormatId(status.DeviceId)})"; Icon = AppIcon.Value;
        Font = new Font("Segoe UI", 10);
        // Scales the fixed pixel sizes and margins below with the screen DPI.
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(1000, 640);
        StartPosition = FormStartPosition.CenterParent;
        // CPU and GPU temperatures share the live temperature chart, and load and memory share the
        // 0–100 chart.
        _cpuTemp = _liveTemp.Add("CPU", Color.FromArgb(220, 38, 38));
        _gpuTemp = _liveTemp.Add("Scheda video", Color.FromArgb(37, 99, 235));
        // The CPU yellow and red limits are drawn as threshold lines on both temperature charts,
        // live and history.
        _liveTemp.Thresholds.Add((HealthLimits.CpuYellow, Color.Goldenrod));
        _liveTemp.Thresholds.Add((HealthLimits.CpuRed, Color.Red));
        _cpuLoad = _liveLoad.Add("Carico CPU", Color.FromArgb(124, 58, 237));
        _ram = _liveLoad.Add("Memoria", Color.FromArgb(5, 150, 105));
        _historyTemp.Thresholds.Add((HealthLimits.CpuYellow, Color.Goldenrod));
        _historyTemp.Thresholds.Add((HealthLimits.CpuRed, Color.Red));

        // WrapContents false keeps title, level and both buttons on one row.
        var header = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new(10, 8, 10, 4), WrapContents = false };
        header.Controls.Add(_title);
        header.Controls.Add(_level);
        var go = new Button { Text = "Collegati", AutoSize = true, Margin = new(20, 2, 0, 0) };
        go.Click += async (_, _) => await _connect(DeviceId);
        var refresh = new Button { Text = "Aggiorna", AutoSize = true, Margin = new(6, 2, 0, 0) };
        // Re-reads status, report and history on demand, the same work done once on Shown.
        refresh.Click += async (_, _) => await LoadAsync();
        header.Controls.Add(go);
        header.Controls.Add(refresh);

        var tabs = new TabControl { Dock = DockStyle.Fill };
        tabs.TabPages.Add(Page("Tempo reale", LivePage()));
        tabs.TabPages.Add(Page("Problemi", Split(_problems, _events, 0.45)));
        tabs.TabPages.Add(Page("Dischi", Split(_disks, _volumes, 0.5)));
        tabs.TabPages.Add(Page("Sicurezza e aggiornamenti", _security));
        tabs.TabPages.Add(Page("Scheda PC", Split(_inventory, _programs, 0.45)));
        // The history page stacks the two charts with the peak label; the label docks at the top
        // and the split fills the rest.
        tabs.TabPages.Add(Page("Storico 30 giorni", new Panel
        {
            Controls = { Split(_historyTemp, _historyDisk, 0.5), _peaksHistory },
        }));
        // «Gestione»: riceve i nomi dei programmi dell'ultimo rapporto, senza doppioni e in ordine.
        var commands = new CommandLogPanel(api, server, status.DeviceId,
            status.Impostazioni.Cliente + " - " + status.Computer,
            () => _lastReport?.Programs?.Select(p => p.Name).Distinct().OrderBy(n => n));
        tabs.TabPages.Add(Page("Gestione (comandi)", commands));
        // The command log is loaded only when its tab is selected, by checking whether the
        // selected page directly holds the panel.
        tabs.SelectedIndexChanged += async (_, _) =>
        {
            if (tabs.SelectedTab?.Controls.Contains(commands) == true) await commands.LoadAsync();
        };

        Controls.Add(tabs);
        Controls.Add(header);  // dopo i tab: agganciato in alto con l'intera larghezza

        // The event is raised for packets from every device; OnLive discards those for other
        // devices.
        _server.LiveReceived += OnLive;                // i pacchetti del tempo reale di questo PC
        _leaseTimer.Tick += async (_, _) => await RenewLiveAsync();
        // The order matters: the known status appears at once, the live feed is requested before
        // the timer starts so the first request does not wait 10 seconds, and the slower data load
        // runs last.
        Shown += async (_, _) =>
        {
            UpdateStatus(status);                      // mostra subito ciò che già si sa
            await RenewLiveAsync();
            _leaseTimer.Start();                       // rinnova ogni 10 secondi
            await LoadAsync();
        };
        // Unsubscribing first stops packets from reaching a closing window; the final call with
        // false ends the live feed for this device.
        FormClosed += async (_, _) =>
        {
            _server.LiveReceived -= OnLive;
            _leaseTimer.Dispose();
            await _server.WatchLiveAsync(DeviceId, false); // smette di ricevere il tempo reale
        };
    }

    /// <summary>
    /// Forces the content to fill the page, overriding any Dock it already had.
    /// </summary>
    static TabPage Page(string title, Control content)
    {
        var page = new TabPage(title) { Padding = new(6) };
        content.Dock = DockStyle.Fill;
        page.Controls.Add(content);
        return page;
    }

    /// <summary>Elenco sopra/sotto con la linea di divisione in proporzione.</summary>
    static SplitContainer Split(Control first, Control second, double ratio)
    {
        // Horizontal orientation stacks the two panels one above the other; with a height of 600
        // and a ratio of 0.45 the divider ends at 270, and never above 50.
        var split = new SplitContainer { Orientation = Orientation.Horizontal, Dock = DockStyle.Fill };
        first.Dock = second.Dock = DockStyle.Fill;
        split.Panel1.Controls.Add(first);
        split.Panel2.Controls.Add(second);
        // Solo a finestra creata: prima non c'è ancora un'altezza vera.
        split.HandleCreated += (_, _) =>
            split.SplitterDistance = Math.Max(50, (int)(split.Height * ratio));
        return split;
    }

    /// <summary>
    /// Scheda «Tempo reale»: i numeri in grande, i picchi e lo stato; sotto i grafici
    /// degli ultimi 5 minuti e l'elenco dei sensori.
    /// </summary>
    Control LivePage()
    {
        // TopDown flow with no wrapping lists the big numbers, the peaks and the state line as
        // rows.
        var top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        top.Controls.Add(_liveBig);
        top.Controls.Add(_peaksLive);
        top.Controls.Add(_liveState);
        // Three columns: temperature chart 35%, load chart 35%, sensor list 30%.
        var charts = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1 };
        charts.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35));
        charts.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35));
        charts.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30));
        charts.Controls.Add(_liveTemp, 0, 0);
        charts.Controls.Add(_liveLoad, 1, 0);
        charts.Controls.Add(_liveSensors, 2, 0);
        // The top panel is added last, so it docks at the top first and the chart table fills the
        // remaining space.
        var page = new Panel { Dock = DockStyle.Fill, Controls = { charts, top } };
        // Placeholders shown until ShowLive or RenewLiveAsync overwrite them.
        _liveBig.Text = "—";
        _liveState.Text = "Collegamento al PC per i dati in tempo reale...";
        return page;
    }

    /// <summary>Aggiorna intestazione ed elenco dei problemi (anche a dati già letti).</summary>
    public void UpdateStatus(HealthStatus status)
    {
        _status = status;
        // A null computer name is shown as "?".
        _title.Text = $"{status.Impostazioni.Cliente} · {status.Computer ?? "?"} · {MainForm.FormatId(status.DeviceId)}";
        _level.Text = HealthUi.LevelText(status.Livello) + "  (ultimo rapporto: " + HealthUi.When(status.UltimoRapporto) + ")";
        _level.ForeColor = HealthUi.LevelColor(status.Livello);

        _problems.BeginUpdate(); _problems.Items.Clear();
        // Red sorts first, then yellow, then any other level; OrderBy is stable, so problems of
        // the same level keep the server's order.
        foreach (var p in status.Problemi.OrderBy(p => p.Livello switch
        {
            "rosso" => 0,
            "giallo" => 1,
            _ => 2,
        }))
        {
            // Levels other than "rosso" and "giallo" are labelled "ok".
            var item = new ListViewItem(new[] { p.Livello switch { "rosso" => "GRAVE", "giallo" => "attenzione", _ => "ok" }, p.Testo })
                { BackColor = HealthUi.LevelBack(p.Livello) };
            _problems.Items.Add(item);
        }
        // An empty problem list still shows one green "no problems" row, so the list never looks
        // blank.
        if (status.Problemi.Count == 0)
            _problems.Items.Add(new ListViewItem(new[] { "ok", "Nessun problema trovato" }) { BackColor = HealthUi.LevelBack("verde") });
        _problems.EndUpdate();
    }

    async Task RenewLiveAsync()
    {
        // A false result from the watch request means the PC is not connected. If it is connected
        // but no packet has arrived in the last 15 seconds, a waiting message is shown; otherwise
        // the text set by ShowLive stays.
        if (!await _server.WatchLiveAsync(DeviceId, true))
            _liveState.Text = "Il PC non è collegato in questo momento: i dati in tempo reale arrivano quando è acceso.";
        else if (DateTime.UtcNow - _lastLive > TimeSpan.FromSeconds(15))
            _liveState.Text = "In attesa dei dati dal PC (se è appena stato messo sotto controllo può volerci qualche minuto)...";
    }

    void OnLive(string deviceId, LiveSensors data)
    {
        // Packets for other devices, or arriving after disposal, are ignored.
        if (deviceId != DeviceId || IsDisposed) return;
        // The event can arrive off the UI thread; BeginInvoke queues ShowLive on the form's
        // thread, and the exception it throws when the handle is gone is swallowed.
        try { BeginInvoke(() => ShowLive(data)); }          // "BeginInvoke" passa sul thread della maschera
        catch (InvalidOperationException) { }               // la finestra si sta chiudendo
    }

    void ShowLive(LiveSensors d)
    {
        // Stored in UTC because RenewLiveAsync compares it with DateTime.UtcNow.
        _lastLive = DateTime.UtcNow;
        var now = DateTime.Now;
        // Adds the point only when the value exists, but trims every time, so a series with
        // missing values still loses points past the window. A point taken at 10:00:00 is dropped
        // by the first packet after 10:05:00.
        void Add(LineChart.Series s, float? value)
        {
            if (value is float v) s.Points.Add((now, v));
            // Si buttano i punti più vecchi di 5 minuti.
            s.Points.RemoveAll(p => now - p.Item1 > LiveWindow);
        }
        Add(_cpuTemp, d.CpuTemp);
        Add(_gpuTemp, d.GpuTemp);
        Add(_cpuLoad, d.CpuLoad);
        Add(_ram, d.RamPct);
        _liveTemp.Invalidate();
        _liveLoad.Invalidate();
        // Null shows as "n.d."; values keep at most one decimal, so 63.0 prints "63" and 63.46
        // prints "63.5".
        string F(float? v, string unit) => v is float f ? $"{f:0.#}{unit}" : "n.d.";
        // Network rates are divided by 1000 for display in Mbit/s: 2500 kbps shows as 2.5.
        _liveBig.Text = $"CPU {F(d.CpuTemp, " °C")}   ·   carico {F(d.CpuLoad, "%")}   ·   memoria {F(d.RamPct, "%")}   ·   " +
                        $"scheda video {F(d.GpuTemp, " °C")}   ·   rete ↓ {d.NetInKbps / 1000.0:0.0} ↑ {d.NetOutKbps / 1000.0:0.0} Mbit/s";
        // When CpuTemp is null both comparisons are false, so the text keeps the form's default
        // colour.
        _liveBig.ForeColor = d.CpuTemp >= HealthLimits.CpuRed ? Color.Firebrick : d.CpuTemp >= HealthLimits.CpuYellow ? Color.DarkGoldenrod : ForeColor;
        _liveState.Text = d.CpuTemp == null
            ? $"Aggiornato alle {now:HH:mm:ss}. Temperatura CPU non disponibile (driver dei sensori non ancora installato o non supportato)."
            : $"Aggiornato alle {now:HH:mm:ss} (ogni 2 secondi finché questa finestra è aperta).";
        _liveSensors.BeginUpdate();
        _liveSensors.Items.Clear();
        // Null sensor or fan lists become empty collections, leaving the list cleared.
        foreach (var t in d.Temps ?? []) _liveSensors.Items.Add(new ListViewItem([t.Name, $"{t.Value:0.#} °C"]));
        foreach (var f in d.Fans ?? []) _liveSensors.Items.Add(new ListViewItem([f.Name, $"{f.Value:0} giri/min"]));
        _liveSensors.EndUpdate();
    }

    /// <summary>Rilegge le schede (stato, ultimo rapporto, cronologia).</summary>
    async Task LoadAsync()
    {
        // The three reads run in order, and the first exception skips the rest, with the message
        // shown in the live state line. Null status or report results leave the previous content
        // on screen.
        try
        {
            var status = await _api.GetStatusAsync(DeviceId);
            if (status != null) UpdateStatus(status);
            var report = await _api.GetLatestAsync(DeviceId);
            if (report != null) ShowReport(report);
            ShowHistory(await _api.GetHistoryAsync(DeviceId, 30));
        }
        catch (Exception ex) { _liveState.Text = "Dati non letti: " + ex.Message; }
    }

    internal void ShowReport(HealthReport r)
    {
        // Stored before anything else, so the command tab's program names follow the report now
        // being shown.
        _lastReport = r;
        _events.BeginUpdate(); _events.Items.Clear();
        foreach (var e in r.Events.Recent)
            _events.Items.Add(new ListViewItem([HealthUi.Date(e.At), e.Text, $"{e.Source} ({e.Id})"]));
        // A report with no recent events shows one explanatory row instead of an empty list.
        if (r.Events.Recent.Count == 0)
            _events.Items.Add(new ListViewItem(["", "Nessun evento grave negli ultimi 7 giorni", ""]));
        _events.EndUpdate();

        _disks.BeginUpdate(); _disks.Items.Clear();
        foreach (var d in r.Disks)
        {
            // Red for a failed disk, a predicted failure or under 10% SSD life; yellow for
            // "attenzione" or under 30% life. A null LifePct fails both comparisons, so a disk
            // reported "ok" with 25% life is yellow.
            var level = d.Health == "guasto" || d.PredictFailure == true || d.LifePct < 10 ? "rosso"
                      : d.Health == "attenzione" || d.LifePct < 30 ? "giallo"
                      : null;
            var item = new ListViewItem([d.Name, d.Media ?? "", d.Health, d.LifePct is float l ? $"{l:0}%" : "—",
                d.TempC is float t ? $"{t:0} °C" : "—", $"{d.SizeGb:0}"]);
            if (level != null) item.BackColor = HealthUi.LevelBack(level);
            _disks.Items.Add(item);
        }
        _disks.EndUpdate();

        _volumes.BeginUpdate(); _volumes.Items.Clear();
        foreach (var v in r.Volumes)
        {
            // A zero total gives 0%, which is then coloured red. With 40 GB free of 500 GB the
            // result is 8%: not red (not under 5% or 10 GB) but yellow (under 15%).
            var pct = v.TotalGb > 0 ? 100 * v.FreeGb / v.TotalGb : 0;
            var item = new ListViewItem([v.Letter + ":", v.Label ?? "", $"{v.FreeGb:0.#}", $"{v.TotalGb:0.#}", $"{pct:0}%"]);
            if (pct < 5 || v.FreeGb < 10) item.BackColor = HealthUi.LevelBack("rosso");
            else if (pct < 15) item.BackColor = HealthUi.LevelBack("giallo");
            _volumes.Items.Add(item);
        }
        _volumes.EndUpdate();

        // Each row passes an optional level ("rosso" or "giallo") as the last argument to colour
        // the row; rows without one stay uncoloured.
        var sec = r.Security; var upd = r.Updates; var bak = r.Backup;
        _security.BeginUpdate(); _security.Items.Clear();
        HealthUi.AddPair(_security, "Antivirus", sec.Antivirus ?? "nessuno trovato", sec.Antivirus == null ? "rosso" : null);
        HealthUi.AddPair(_security, "Antivirus attivo", HealthUi.YesNo(sec.AvEnabled), sec.AvEnabled == false ? "rosso" : null);
        HealthUi.AddPair(_security, "Protezione in tempo reale", HealthUi.YesNo(sec.RealTime), sec.RealTime == false ? "rosso" : null);
        HealthUi.AddPair(_security, "Firme antivirus aggiornate il", HealthUi.Date(sec.SignatureAt));
        HealthUi.AddPair(_security, "Ultima scansione", HealthUi.Date(sec.LastScanAt));
        HealthUi.AddPair(_security, "Minacce non risolte (30 giorni)", sec.ActiveThreats.ToString(), sec.ActiveThreats > 0 ? "rosso" : null);
        HealthUi.AddPair(_security, "Firewall attivo", HealthUi.YesNo(sec.FirewallOn), sec.FirewallOn == false ? "giallo" : null);
        HealthUi.AddPair(_security, "Disco C: cifrato (BitLocker)", HealthUi.YesNo(sec.BitLocker));
        HealthUi.AddPair(_security, "Backup", bak.Source ?? "nessun backup trovato", bak.Source == null ? "giallo" : null);
        HealthUi.AddPair(_security, "Ultimo backup riuscito", HealthUi.Date(bak.LastOk));
        // LastFailed is a plain boolean here, so a failed last backup always colours the row red.
        HealthUi.AddPair(_security, "Ultimo backup fallito", HealthUi.YesNo(bak.LastFailed), bak.LastFailed ? "rosso" : null);
        if (bak.Detail != null) HealthUi.AddPair(_security, "Dettagli backup", bak.Detail);
        HealthUi.AddPair(_security, "Ultimo aggiornamento di Windows", HealthUi.Date(upd.LastInstalled));
        // A null pending count shows as "—".
        HealthUi.AddPair(_security, "Aggiornamenti in attesa", upd.Pending?.ToString() ?? "—");
        HealthUi.AddPair(_security, "Riavvio in sospeso", HealthUi.YesNo(upd.RebootPending), upd.RebootPending ? "giallo" : null);
        HealthUi.AddPair(_security, "Aggiornamenti controllati il", HealthUi.Date(upd.CheckedAt));
        _security.EndUpdate();

        var pc = r.Pc;
        _inventory.BeginUpdate(); _inventory.Items.Clear();
        HealthUi.AddPair(_inventory, "Computer", pc.Computer);
        HealthUi.AddPair(_inventory, "Utente collegato", pc.User);
        // Concatenating a null part gives an empty string in C#, and Trim removes the space left
        // when either part is missing.
        HealthUi.AddPair(_inventory, "Marca e modello", (pc.Manufacturer + " " + pc.Model).Trim());
        HealthUi.AddPair(_inventory, "Numero di serie", pc.Serial);
        HealthUi.AddPair(_inventory, "Processore", pc.Cpu);
        HealthUi.AddPair(_inventory, "Memoria", $"{pc.RamGb:0.#} GB");
        HealthUi.AddPair(_inventory, "Windows", pc.Os + " " + pc.OsVersion);
        HealthUi.AddPair(_inventory, "Windows attivato", HealthUi.YesNo(pc.Activated), pc.Activated == false ? "giallo" : null);
        HealthUi.AddPair(_inventory, "Windows installato il", HealthUi.Date(pc.InstallDate));
        HealthUi.AddPair(_inventory, "Acceso dal", HealthUi.Date(pc.BootTime));
        // The battery row appears only when the report has one. Below 50% capacity it is red and
        // below 70% yellow, so 65 shows yellow; a null capacity shows "—" with no colour.
        if (r.Battery is { } bat)
            HealthUi.AddPair(_inventory, "Batteria (capacità rispetto a nuova)", bat.CapacityPct is int cap ? $"{cap}%" : "—",
                bat.CapacityPct < 50 ? "rosso" : bat.CapacityPct < 70 ? "giallo" : null);
        var temps = r.Temps;
        // Average and maximum are shown only when the maximum exists; otherwise "non disponibile".
        HealthUi.AddPair(_inventory, "Temperatura CPU (ultimi 15 min)", temps.CpuMax is float mx
            ? $"media {temps.CpuAvg:0} °C, massima {mx:0} °C"
            : "non disponibile");
        HealthUi.AddPair(_inventory, "Rapporto del", HealthUi.Date(r.At) + " (Torvizo Helper " + r.Agent + ")");
        _inventory.EndUpdate();

        // Programmi installati (solo se il rapporto li contiene).
        if (r.Programs is { } programs)
        {
            // Reached only when the report has a program list, so a report without one leaves the
            // previous list unchanged.
            _programs.BeginUpdate(); _programs.Items.Clear();
            foreach (var p in programs)
                _programs.Items.Add(new ListViewItem([p.Name, p.Version ?? "", p.Publisher ?? ""]));
            _programs.EndUpdate();
        }
    }

    /// <summary>
    /// Clears both charts and rebuilds every series from scratch, so repeated loads do not
    /// duplicate lines.
    /// </summary>
    void ShowHistory(List<HealthPoint> points)
    {
        _historyTemp.Items.Clear();
        _historyDisk.Items.Clear();
        var cpuMax = _historyTemp.Add("CPU massima", Color.FromArgb(220, 38, 38));
        var cpuAvg = _historyTemp.Add("CPU media", Color.FromArgb(249, 115, 22));
        var gpu = _historyTemp.Add("Scheda video", Color.FromArgb(37, 99, 235));
        // Drive series take colours in the order they first appear, cycling through five; a sixth
        // drive reuses the first colour.
        Color[] palette = [Color.FromArgb(37, 99, 235), Color.FromArgb(5, 150, 105), Color.FromArgb(124, 58, 237),
            Color.FromArgb(202, 138, 4), Color.FromArgb(219, 39, 119)];
        var driveSeries = new Dictionary<string, LineChart.Series>();
        // Sorted by p.T so each series is added in time order.
        foreach (var p in points.OrderBy(p => p.T))
        {
            var t = p.T.LocalDateTime;  // ora locale di chi guarda
            if (p.Ct is float a) cpuMax.Points.Add((t, a));
            if (p.Ca is float b) cpuAvg.Points.Add((t, b));
            if (p.Gt is float g) gpu.Points.Add((t, g));
            // Each distinct name in p.Lib gets its own series the first time it appears; a null
            // list adds nothing for that point.
            foreach (var (name, free) in p.Lib ?? [])
            {
                if (!driveSeries.TryGetValue(name, out var s))
                    driveSeries[name] = s = _historyDisk.Add(name + ": libero", palette[driveSeries.Count % palette.Length]);
                s.Points.Add((t, free));
            }
        }
        // The charts are redrawn once, after all points are added.
        _historyTemp.Invalidate();
        _historyDisk.Invalidate();
        // I picchi (rispettano il fuso di chi guarda, come il resto della cronologia).
        ShowPeaks(points);
    }
}
