/*
 * Runs the app's main window for both sides of a remote-support session. On a customer PC it shows
 * this PC's ID, sends support requests, asks consent for incoming control and runs the host
 * session. For a technician it lists open requests and opens one viewer window per outgoing
 * session. The constructor creates the controls and wires the ServerConnection events, most of
 * them posted to the UI thread through OnUi. Once shown, the window either hands everything to a
 * local helper service reached through AgentPipeClient or connects to the server itself. State
 * lives in a few fields, and RefreshUi rebuilds every label and button from them after each
 * change, while a 2-minute poll and a 2-second service check run in the background.
 */
using System.Collections.Concurrent;
using System.IO;
using Torvizo.Shared;

namespace Torvizo.Desktop;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Header background colour; OkColor below colours success texts and the verified technician
    /// label.
    /// </summary>
    static readonly Color BrandColor = Color.FromArgb(37, 99, 235);
    static readonly Color OkColor = Color.FromArgb(21, 128, 61);

    /// <summary>
    /// Read and written by many handlers; Save() is called after changes to the ID, the customer
    /// name or the email.
    /// </summary>
    private readonly AppSettings _settings;
    /// <summary>
    /// Command-line options of this instance; AskForSupportCoreAsync falls back to them when no
    /// forwarded options are passed.
    /// </summary>
    private readonly StartupOptions _options;
    /// <summary>
    /// The one server connection, shared by the host session, every viewer window, the file
    /// transfer and the health window.
    /// </summary>
    private readonly ServerConnection _server;
    /// <summary>
    /// Open viewer windows keyed by session id. It is concurrent because HandleFrame reads it on
    /// the server's listening thread while the UI thread adds and removes entries. An entry leaves
    /// when its window closes or when CloseViewer runs, and the updater is given a check on whether
    /// it is empty.
    /// </summary>
    private readonly ConcurrentDictionary<string, ViewerForm> _viewers = new();

    /// <summary>
    /// Non-null exactly while this PC is being controlled from the app. It, _hostClipboard,
    /// _hostFiles and _banner are created together in StartHostSession and released together in
    /// EndHostSessionAsync.
    /// </summary>
    private HostSession? _hostSession;
    private SessionBanner? _banner;

    /// <summary>
    /// The one consent dialog that may be open; while it is set, any further incoming request is
    /// declined. Code that closes it for other reasons sets it to null first, so its FormClosed
    /// handler does not answer the server.
    /// </summary>
    private ConsentForm? _consent;
    private ClipboardSync? _hostClipboard;
    private FileTransfer? _hostFiles;

    // UI
    private readonly Label _idLabel;
    private readonly Label _statusLabel;
    private readonly Button _supportButton;
    private readonly Button _cancelSupportButton;
    private readonly Button _endHostButton;
    private readonly Button _appointmentsButton;
    private readonly LinkLabel _unattendedLink;
    private readonly Panel _technicianPanel;
    private readonly Panel _guestPanel;
    private readonly Label _technicianLabel;
    private readonly TextBox _targetBox;
    private readonly Button _connectButton;
    private readonly ListView _requestsList;
    private readonly Button _connectRequestButton;
    private readonly Label _guestHint;
    private readonly TextBox _guestTargetBox;
    private readonly Button _guestConnectButton;

    /// <summary>
    /// Result of CheckServerUrl, computed once. When it is non-null the app never connects, the
    /// support button is disabled and the status text turns red.
    /// </summary>
    private readonly string? _serverUrlError;
    /// <summary>
    /// Last status text from the server or the updater. It is shown only outside assistant mode and
    /// only when there is neither a host session nor a support request.
    /// </summary>
    private string _status = "Avvio...";

    // Modalità assistente: se il servizio di Torvizo Helper gira su questo PC, l'assistenza arriva da lui (schermata in sicurezza, niente coprischermo nell'app).
    private bool _agentMode;
    /// <summary>
    /// Last reply of the helper service; it is also replaced by any non-null answer from
    /// AgentCommandAsync, even an unsuccessful one.
    /// </summary>
    private AgentPipeClient.AgentStatus? _agent;
    /// <summary>
    /// Consecutive failed status checks. Three in a row, about six seconds at the 2-second
    /// interval, make the app leave assistant mode, and any success resets the count.
    /// </summary>
    private int _agentFailures;
    /// <summary>
    /// Started only when assistant mode is entered at startup. It keeps ticking after the mode is
    /// dropped, which is what lets RefreshAgentAsync switch back when the service answers again.
    /// </summary>
    private readonly System.Windows.Forms.Timer _agentTimer = new() { Interval = 2000 };

    // Richiesta di assistenza
    private (string Name, string? Message)? _supportRequest;
    /// <summary>Una richiesta è in corso: arrivata al server (live) o salvata online.</summary>
    private bool HasSupportRequest => _supportRequest is not null || _settings.PendingSupportId is not null;
    /// <summary>
    /// Comes from the RequestSupport startup option and is consumed once, by whichever runs first:
    /// the Shown handler or OnRegisteredAsync.
    /// </summary>
    private bool _autoSupportPending;
    /// <summary>
    /// Guard used by AskForSupportAsync so that only one request flow with its dialog runs at a
    /// time.
    /// </summary>
    private bool _askingSupport;
    // --chiudi-a-fine-sessione, all'avvio o inoltrato da un secondo avvio: l'app si chiude a fine sessione.
    private bool _closeWhenDone;
    private readonly SupportApi _supportApi;
    /// <summary>
    /// Latest status of the pending online request, used for the appointment text and to notice
    /// when the appointment time changes.
    /// </summary>
    private SupportApi.Status? _appointment;
    private AppointmentsForm? _appointmentsForm;
    /// <summary>
    /// -1 means no poll has finished yet, so the first count never flashes the window.
    /// </summary>
    private int _lastNewRequests = -1;
    /// <summary>
    /// 120,000 ms, a poll every two minutes; started in the Shown handler.
    /// </summary>
    private readonly System.Windows.Forms.Timer _pollTimer = new() { Interval = 120_000 };
    // Solo nell'edizione del tecnico.
    private readonly TechnicianUpdater? _updater;


    public MainForm(AppSettings settings, StartupOptions options)
    {
        _settings = settings;
        _options = options;
        _autoSupportPending = options.RequestSupport;
        _closeWhenDone = options.CloseWhenDone;

        Text = AppEdition.Name;
        Icon = AppIcon.Value;
        Font = new Font("Segoe UI", 10);
        AutoScaleMode = AutoScaleMode.Dpi;
        // The client edition shows only the left column, so its window is smaller.
        ClientSize = AppEdition.IsClient ? new Size(420, 380) : new Size(760, 480);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;

        // Falls back to a built-in base address when the settings have none.
        _supportApi = new SupportApi(settings.SupportApiUrl
            ?? "https://support-api.example/functions/v1/", settings.GetSupportToken());

        // Controlli creati prima di BuildLayout(): costruisci e componi solo dopo.
        _appointmentsButton = new Button { AutoSize = true, Text = "Richieste e appuntamenti", Visible = false };
        _idLabel = new Label { AutoSize = true, Font = new Font("Segoe UI", 24, FontStyle.Bold), Text = "--- --- ---" };
        _statusLabel = new Label { AutoSize = true, MaximumSize = new Size(330, 0), ForeColor = Color.DimGray, Text = "Avvio..." };
        _supportButton = new Button { AutoSize = true, Text = "Richiedi assistenza", Padding = new Padding(8, 2, 8, 2) };
        _cancelSupportButton = new Button { AutoSize = true, Text = "Annulla richiesta", Visible = false };
        _endHostButton = new Button { AutoSize = true, Text = "Termina sessione", Visible = false };
        _unattendedLink = new LinkLabel { AutoSize = true, MaximumSize = new Size(330, 0), Text = "Accesso non presidiato..." };

        _technicianPanel = new Panel { Dock = DockStyle.Fill, Visible = false };
        _guestPanel = new Panel { Dock = DockStyle.Fill };
        _technicianLabel = new Label { AutoSize = true, ForeColor = OkColor, Font = new Font("Segoe UI", 10, FontStyle.Bold) };
        _targetBox = new TextBox { Width = 200, Font = new Font("Segoe UI", 13), PlaceholderText = "ID remoto" };
        _connectButton = new Button { AutoSize = true, Text = "Connetti" };
        _requestsList = new ListView { View = View.Details, FullRowSelect = true, MultiSelect = false, HeaderStyle = ColumnHeaderStyle.Nonclickable, Width = 340, Height = 170 };
        _connectRequestButton = new Button { AutoSize = true, Text = "Collegati al cliente selezionato", Enabled = false };
        _guestHint = new Label { AutoSize = true, MaximumSize = new Size(330, 0), ForeColor = Color.DimGray };
        _guestTargetBox = new TextBox { Width = 200, Font = new Font("Segoe UI", 13), PlaceholderText = "ID remoto", Visible = false };
        _guestConnectButton = new Button { AutoSize = true, Text = "Connetti", Visible = false };

        BuildLayout();

        // The connection is built even when the URL check failed, so _server is never null; the
        // Shown handler then returns before ConnectAsync.
        _serverUrlError = settings.CheckServerUrl();
        _server = new ServerConnection(settings.EffectiveServerUrl, settings.Key, settings.GetTechnicianCode());
        // Server events arrive off the UI thread, so each of these is posted through OnUi. Events
        // that come before the window handle exists, or after disposal, are dropped.
        _server.StatusChanged += status => OnUi(() => { _status = status; RefreshUi(); });
        _server.Registered += () => OnUi(async () => await OnRegisteredAsync());
        _server.IncomingRequest += (sessionId, viewerId, timeout, name) =>
            OnUi(() => HandleIncomingRequest(sessionId, viewerId, timeout, name));
        _server.SessionAccepted += sessionId => OnUi(() => _viewers.GetValueOrDefault(sessionId)?.OnAccepted());
        _server.SessionRejected += (sessionId, reason) => OnUi(() => CloseViewer(sessionId, reason));
        _server.SessionEnded += (sessionId, reason) => OnUi(() => HandleSessionEnded(sessionId, reason));
        _server.SupportRequestsChanged += list => OnUi(() => ShowSupportRequests(list));
        _server.ControlReceived += (sessionId, message) => OnUi(() => HandleControl(sessionId, message));
        _server.AuthReceived += (sessionId, message) => OnUi(async () => await HandleAuthAsync(sessionId, message));
        _server.ConnectionLost += () => OnUi(async () => await OnConnectionLostAsync());
        // Frames skip OnUi: HandleFrame decodes on the listening thread and posts only the
        // finished image.
        _server.FrameReceived += HandleFrame;
        // Acks and input are handled straight on the listening thread. Copying _hostSession into a
        // local keeps a concurrent EndHostSessionAsync, which sets the field to null, from
        // breaking the check-then-call. The session id check drops messages for any other session.
        _server.FrameAcked += (sessionId, seq, needKeyframe) =>
        {
            var host = _hostSession;
            if (host is not null && host.SessionId == sessionId)
                host.OnFrameAcked(seq, needKeyframe);
        };
        _server.InputReceived += (sessionId, input) =>
        {
            var host = _hostSession;
            if (host is not null && host.SessionId == sessionId)
                host.ApplyInput(input);
        };

        _pollTimer.Tick += async (_, _) => await PollAsync();
        // Only the technician edition gets an updater; it receives a check for open viewer windows
        // and a callback that shows its status text.
        if (!AppEdition.IsClient)
            _updater = new TechnicianUpdater(() => !_viewers.IsEmpty, status => { _status = status; RefreshUi(); });

        // Polling and the updater start even when the server URL is invalid; only the connection
        // is skipped.
        Shown += async (_, _) =>
        {
            BringToFront();
            _pollTimer.Start();
            _ = PollAsync();
            _updater?.Start();

            if (_serverUrlError is not null)
            {
                _status = _serverUrlError;
                RefreshUi();
                return;
            }

            // Se questo PC è assistito, l'HELPER fa da ponte: il server deve vedere UN SOLO PC con questo ID (se entrambi risultassimo online si scambierebbero le connessioni a vicenda e nessuno riuscirebbe a collegarsi). Prima chiediamo al servizio se lo sta già facendo.
            if (AppEdition.IsClient && UnattendedConfig.ReadId() is not null && await AgentPipeClient.StatusAsync() is { Ok: true } agentStatus)
            {
                // In assistant mode the app never calls ConnectAsync, so the server sees only the
                // service with this ID, and a support request asked for at startup goes through
                // the service.
                _agentMode = true;
                _agent = agentStatus;
                _agentTimer.Tick += async (_, _) => await RefreshAgentAsync();
                _agentTimer.Start();
                RefreshUi();
                if (_autoSupportPending)
                {
                    _autoSupportPending = false;
                    await AskForSupportAsync(string.IsNullOrWhiteSpace(_options.CustomerName), null);
                }
                return;
            }

            // Connecting starts here and is awaited only at the end, after at most five seconds of
            // waiting.
            var connecting = _server.ConnectAsync();
            // Aspetta un attimo il primo esito: se il server non è raggiungibile subito mostriamo il modulo offline invece della schermata vuota.
            await Task.WhenAny(connecting, Task.Delay(5000));
            // By now the first connection attempt has either finished or taken five seconds.
            // SendSupportRequestAsync stores the request online first and sends it live only when
            // IsConnected, so an unreachable server still gets the request saved online.
            if (_autoSupportPending)
            {
                _autoSupportPending = false;
                await AskForSupportAsync(string.IsNullOrWhiteSpace(_options.CustomerName), null);
            }

            // Awaited last so the handler ends only when the connect task does.
            await connecting;
        };
    }

    // ---- modalità assistente ---------------------------------------------------------------

    // Parla col servizio ogni due secondi: mostra stato e appuntamenti, e se il servizio non risponde più per un po' l'app torna da sola a collegarsi al server.
    private async Task RefreshAgentAsync()
    {
        // Se il servizio non risponde (finito in manutenzione o in ripresa) l'app torna da sola a collegarsi al server - e smette di farlo se ritorna.
        if (!_agentMode)
        {
            // Outside assistant mode the service is probed only when no in-app host session or
            // consent dialog is active, so a session running through the app is never taken over
            // mid-way.
            var reading = _hostSession is null && _consent is null ? await AgentPipeClient.StatusAsync() : null;
            if (reading is not { Ok: true })
                return;

            _agentMode = true;
            _agentFailures = 0;
            _agent = reading;
            LocalSessionLog.Write("Il servizio di Torvizo Helper risponde di nuovo");
            // Pausing the app's own connection keeps the server from seeing two PCs with this ID;
            // any error from the pause is ignored.
            try { await _server.PauseAsync(); } catch { }
            RefreshUi();
            return;
        }

        // In assistant mode every tick asks the service for its status.
        var status = await AgentPipeClient.StatusAsync();
        if (status is { Ok: true })
        {
            _agentFailures = 0;
            var previous = _agent?.Appuntamento;
            _agent = status;
            // The window flashes only when the appointment time differs from the one last seen,
            // including a first appointment after none.
            if (status.Appuntamento is { } at && at != previous) FlashWindow.Flash(this);
        }
        else if (++_agentFailures >= 3)
        {
            // On the third consecutive failure assistant mode ends and the app connects to the
            // server itself. The timer keeps running, and the first branch above watches for the
            // service to come back.
            _agentMode = false;
            LocalSessionLog.Write("Il servizio di Torvizo Helper non risponde: l'app si collega da sola");
            RefreshUi();
            _server.ConnectAsync();
            return;
        }
        RefreshUi();
    }

    // Chiede un'operazione al servizio: ritorna true se è andata, altrimenti avvisa l'utente.
    private async Task<bool> AgentCommandAsync(object request)
    {
        // Waits up to 30 seconds for the service; a null answer means no reply came.
        var answer = await AgentPipeClient.SendAsync(request, TimeSpan.FromSeconds(30));
        // Any reply replaces _agent even when Ok is false, so the screen shows what the service
        // reports.
        if (answer is not null)
            _agent = answer;
        RefreshUi();
        if (answer is { Ok: true })
            return true;

        // Shows the service's own error text, or a generic note when there was no reply; only an
        // Ok answer returns true.
        MessageBox.Show(this, answer?.Errore ?? "Il servizio di Torvizo Helper non risponde. Riprova tra poco.",
            AppEdition.Name, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return false;
    }

    /// <summary>"452 836 172" dalle 9 cifre nude.</summary>
    public static string FormatId(string? id) => id?.Length == 9 ? $"{id[..3]} {id[3..6]} {id[6..]}" : id ?? "--- --- ---";

    /// <summary>
    /// Riporta la finestra in primo piano quando arriva qualcosa di importante. Su Windows 10/11 da sola non ci riesce più: l'accordo del sistema è che soli i processi in primo piano possono rubare il fuoco, quindi perfino una finestra nostra in secondo piano non sale. Il trucco "TopMost" forza il giro una volta sola.
    /// </summary>
    public new void BringToFront()
    {
        // Restored first so the window is visible when it is activated.
        if (WindowState == FormWindowState.Minimized)
            WindowState = FormWindowState.Normal;

        // TopMost is switched off again right after Activate so the window does not stay above
        // every other one.
        TopMost = true;
        Activate();
        TopMost = false;
    }

    // ---- Layout ------------------------------------------------------------

    private void BuildLayout()
    {
        // Header docked at the top, with the edition name in white on the brand colour.
        var header = new Label
        {
            Dock = DockStyle.Top,
            Height = 48,
            Text = "  " + AppEdition.Name,
            Font = new Font("Segoe UI", 14, FontStyle.Bold),
            ForeColor = Color.White,
            BackColor = BrandColor,
            TextAlign = ContentAlignment.MiddleLeft
        };

        // The order here is the top-to-bottom order; controls hidden by RefreshUi take no space in
        // the flow panel.
        var left = Column(
            new Label { AutoSize = true, Text = "Il tuo ID", Font = new Font(Font, FontStyle.Bold) },
            new Label { AutoSize = true, ForeColor = Color.DimGray, Text = "Comunicalo al tecnico per ricevere assistenza." },
            _idLabel,
            _statusLabel,
            _supportButton,
            _cancelSupportButton,
            _endHostButton,
            _appointmentsButton,
            _unattendedLink);

        // Widths in pixels sum to 323 (118 + 85 + 48 + 72), which fits inside the 340-pixel list.
        _requestsList.Columns.Add("Cliente", 118);
        _requestsList.Columns.Add("Computer", 85);
        _requestsList.Columns.Add("Da", 48);
        _requestsList.Columns.Add("Stato", 72);

        var editCode = new LinkLabel { AutoSize = true, Text = "Codice tecnico..." };
        editCode.LinkClicked += async (_, _) => await EditTechnicianCodeAsync();

        var health = new Button { AutoSize = true, Text = "PC in contratto (salute)" };
        health.Click += (_, _) => OpenHealth();

        // The three flags of UpdateNowAsync pick the technician app, the server and the customer
        // PCs; the first menu entry sets all three.
        var updateButton = new Button { AutoSize = true, Text = "Aggiorna ora ▾" };
        var updateMenu = new ContextMenuStrip();
        updateMenu.Items.Add("Aggiorna tutto (questa app, server e PC dei clienti)", null, async (_, _) => await UpdateNowAsync(true, true, true));
        updateMenu.Items.Add(new ToolStripSeparator());
        updateMenu.Items.Add("Solo questa app del tecnico", null, async (_, _) => await UpdateNowAsync(true, false, false));
        updateMenu.Items.Add("Solo il server", null, async (_, _) => await UpdateNowAsync(false, true, false));
        updateMenu.Items.Add("Solo Helper sui PC dei clienti collegati", null, async (_, _) => await UpdateNowAsync(false, false, true));
        // The menu opens just below the button's left edge.
        updateButton.Click += (_, _) => updateMenu.Show(updateButton, new Point(0, updateButton.Height));

        var openAnalysis = new Button { AutoSize = true, Text = "Apri analisi..." };
        openAnalysis.Click += (_, _) => AnalysisViewerForm.Choose(this);

        // Technician side: tools row, verified name, the live request list with its connect
        // button, and manual ID entry.
        var technicianSide = Column(
            Row(health, updateButton, openAnalysis),
            _technicianLabel,
            new Label { AutoSize = true, Text = "Richieste di assistenza (mouse sopra = dettagli)", Font = new Font(Font, FontStyle.Bold) },
            _requestsList,
            _connectRequestButton,
            new Label { AutoSize = true, Text = "Oppure collegati con l'ID del cliente:", ForeColor = Color.DimGray },
            Row(_targetBox, _connectButton),
            editCode);
        _technicianPanel.Controls.Add(technicianSide);

        // Guest side, shown while no technician code is verified: a hint, an optional ID box and
        // the code entry button.
        var enterCode = new Button { AutoSize = true, Text = "Inserisci codice tecnico" };
        enterCode.Click += async (_, _) => await EditTechnicianCodeAsync();
        var customerSide = Column(
            new Label { AutoSize = true, Text = "Area tecnici", Font = new Font(Font, FontStyle.Bold) },
            _guestHint,
            Row(_guestTargetBox, _guestConnectButton),
            enterCode);
        _guestPanel.Controls.Add(customerSide);

        // Both panels fill the same area, and RefreshUi makes exactly one of them visible.
        var rightHost = new Panel { Dock = DockStyle.Fill };
        rightHost.Controls.Add(_technicianPanel);
        rightHost.Controls.Add(_guestPanel);

        // Il PC del cliente ha solo la metà di sinistra: le due colonne (pulsanti da tecnico + riquadro guest) la spaccavano a metà in due con una riga bianca in mezzo.
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = AppEdition.IsClient ? 1 : 2,
            Padding = new Padding(16)
        };
        // The client edition gets one full-width column and never adds rightHost; the technician
        // edition gets two equal columns.
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, AppEdition.IsClient ? 100 : 50));
        layout.Controls.Add(left, 0, 0);
        if (!AppEdition.IsClient)
        {
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            layout.Controls.Add(rightHost, 1, 0);
        }

        // The header is added after the Fill layout so it is docked first, and the layout takes
        // only the space below it.
        Controls.Add(layout);
        Controls.Add(header);

        // This button always opens the request dialog, because it passes interactive as true.
        _supportButton.Click += async (_, _) => await AskForSupportAsync(true);
        _appointmentsButton.Click += (_, _) => OpenAppointments();

        _unattendedLink.LinkClicked += async (_, _) => await OpenUnattendedSetupAsync();
        _cancelSupportButton.Click += async (_, _) => await CancelSupportAsync();
        // In assistant mode the stop command goes to the service; otherwise the local session ends
        // and the server is told.
        _endHostButton.Click += async (_, _) => { if (_agentMode) await AgentCommandAsync(new { comando = "interrompi" }); else await EndHostSessionAsync(notifyServer: true, logMessage: "Sessione interrotta dal cliente"); };

        _connectButton.Click += async (_, _) => await ConnectToRemoteAsync(_targetBox.Text);
        _guestConnectButton.Click += async (_, _) => await ConnectToRemoteAsync(_guestTargetBox.Text);
        // Enter in either box connects; SuppressKeyPress keeps the key from also reaching the text
        // box.
        foreach (var box in new[] { _targetBox, _guestTargetBox })
            box.KeyDown += async (_, e) =>
            {
                if (e.KeyCode != Keys.Enter) return;
                e.SuppressKeyPress = true;
                await ConnectToRemoteAsync(box.Text);
            };

        // The request connect button is enabled only while a row is selected.
        _requestsList.SelectedIndexChanged += (_, _) => _connectRequestButton.Enabled = _requestsList.SelectedItems.Count > 0;
        _requestsList.DoubleClick += async (_, _) => await ConnectToSelectedRequestAsync();
        _connectRequestButton.Click += async (_, _) => await ConnectToSelectedRequestAsync();

    }

    private static FlowLayoutPanel Column(params Control[] controls)
    {
        // Top-down with no wrapping. Every control's margin is replaced by an 8-pixel bottom gap,
        // which also overrides the empty margin that Row gives its panels.
        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        foreach (var c in controls)
        {
            c.Margin = new Padding(0, 0, 0, 8);
            panel.Controls.Add(c);
        }
        return panel;
    }

    private static FlowLayoutPanel Row(params Control[] controls)
    {
        // AutoSize lets the row take its contents' size inside a column; each control gets an
        // 8-pixel right gap.
        var panel = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Margin = Padding.Empty };
        foreach (var c in controls)
        {
            c.Margin = new Padding(0, 0, 8, 0);
            panel.Controls.Add(c);
        }
        return panel;
    }
    private void OnUi(Action action)
    {
        // BeginInvoke queues the action and returns at once, so the calling thread is not blocked.
        // Async lambdas passed here run as fire-and-forget, and when the handle is missing or the
        // form is disposed the action is simply discarded.
        if (IsHandleCreated && !IsDisposed)
            BeginInvoke(action);
    }

    // ---- Stato del tecnico viewer ----------------------------------------------------------

    private void RefreshUi()
    {
        // Prefers the ID from the live connection and falls back to the last one saved.
        _idLabel.Text = FormatId(_server.MyId ?? _settings.LastKnownId);

        // Assistant mode takes the ID and the state from the service instead.
        if (_agentMode)
        {
            RefreshAgentUi();
            return;
        }

        // Status priority: an active host session first, then a pending support request, then the
        // last status text.
        if (_hostSession is not null)
        {
            _statusLabel.Text = _hostSession.ViewerDescription + " sta controllando questo PC";
            _statusLabel.ForeColor = Color.Firebrick;
        }
        else if (HasSupportRequest)
        {
            // The appointment text needs both the "programmata" state and a set time; any other
            // state shows the generic waiting text.
            _statusLabel.Text = _appointment is { Stato: "programmata", Appuntamento: { } at }
                ? $"Appuntamento fissato: {at.ToLocalTime():dddd d MMMM 'alle' HH:mm}. A quell'ora tieni acceso il computer con questa finestra aperta."
                : "Richiesta di assistenza inviata: se il tecnico è disponibile si collega a breve, altrimenti fissa un appuntamento. Tieni aperta questa finestra.";
            _statusLabel.ForeColor = OkColor;
        }
        else
        {
            _statusLabel.Text = _status;
            _statusLabel.ForeColor = _serverUrlError is null ? Color.DimGray : Color.Firebrick;
        }

        // Connected means the connection reports connected and the URL check passed.
        var connected = _server.IsConnected && _serverUrlError is null;
        _endHostButton.Visible = _hostSession is not null;

        // Only the client edition offers the request button, and only when no session is running
        // and no request is pending.
        _supportButton.Visible = AppEdition.IsClient && _hostSession is null && !HasSupportRequest;
        _supportButton.Enabled = _serverUrlError is null;

        _cancelSupportButton.Visible = _hostSession is null && HasSupportRequest;
        // Shown only when the support API reports technician rights.
        _appointmentsButton.Visible = _supportApi.IsTechnician;
        _unattendedLink.Visible = AppEdition.IsClient;
        if (AppEdition.IsClient)
        {
            // The PC ID is shown only when unattended access is active for users and an ID can be
            // read.
            var unattended = UnattendedConfig.IsActiveForUsers() ? UnattendedConfig.ReadId() : null;
            _unattendedLink.Text = unattended is null
                ? "Accesso non presidiato..."
                : $"Accesso non presidiato attivo - ID del PC {FormatId(unattended)} (modifica...)";
        }
        // A technician name from the server means the code was verified, and it picks which panel
        // is shown.
        var isTechnician = _server.TechnicianName is not null;
        _technicianPanel.Visible = isTechnician;
        _guestPanel.Visible = !isTechnician;
        _technicianLabel.Text = isTechnician ? "Tecnico verificato: " + _server.TechnicianName : "";
        _connectButton.Enabled = connected;

        // Guests may connect by ID only when connected and when the server does not restrict
        // connections to technicians. A rejected code takes precedence in the hint.
        var canConnect = connected && !_server.OnlyTechniciansCanConnect;
        _guestTargetBox.Visible = _guestConnectButton.Visible = canConnect;
        _guestHint.Text = _server.TechnicianCodeRejected
            ? "Il codice tecnico inserito non è valido o è stato disattivato."
            : (canConnect ? "Inserisci l'ID del computer a cui collegarti." : "Per collegarti ad altri computer serve il codice tecnico fornito da Torvizo.");
        _guestHint.ForeColor = _server.TechnicianCodeRejected ? Color.Firebrick : Color.DimGray;
    }

    // In modalità assistente ID e stato vengono dal servizio, non dalla connessione dell'app.
    private void RefreshAgentUi()
    {
        var agent = _agent;
        // ID from the service, falling back to the configured unattended ID while no reply has
        // come yet.
        _idLabel.Text = FormatId(agent?.Id ?? UnattendedConfig.ReadId());

        // Same priority as RefreshUi: assistance in progress first, then a pending request, then
        // ready or still connecting.
        if (agent is { Assistenza: true })
        {
            _statusLabel.Text = "Il tecnico " + agent.Tecnico + " sta controllando questo PC";
            _statusLabel.ForeColor = Color.Firebrick;
        }
        else if (agent is { Richiesta: true })
        {
            _statusLabel.Text = agent.Appuntamento is { } at
                ? $"Appuntamento fissato: {at.ToLocalTime():dddd d MMMM 'alle' HH:mm}. A quell'ora tieni acceso il computer."
                : "Richiesta di assistenza inviata: se il tecnico è disponibile si collega a breve, altrimenti fissa un appuntamento.";
            _statusLabel.ForeColor = OkColor;
        }
        else
        {
            _statusLabel.Text = agent is { Server: true } ? "Pronto" : "Connessione al server...";
            _statusLabel.ForeColor = Color.DimGray;
        }

        _endHostButton.Visible = agent is { Assistenza: true };
        // Request and cancel buttons mirror each other: the first is offered when nothing is
        // pending, the second while a request waits and no assistance runs.
        _supportButton.Visible = agent is not { Assistenza: true } && agent is not { Richiesta: true };
        _supportButton.Enabled = true; // Senza rete la richiesta va in coda da sola.
        _cancelSupportButton.Visible = agent is { Richiesta: true } && agent is not { Assistenza: true };
        _appointmentsButton.Visible = false; // Gestione nel portale: il servizio non porta Supabase dell'utente.

        _unattendedLink.Visible = true;
        _unattendedLink.Text = UnattendedConfig.IsActiveForUsers() ? "Accesso non presidiato attivo (modifica...)" : "Accesso non presidiato...";
    }

    private async Task OnRegisteredAsync()
    {
        // Runs on every registration, including after a reconnect.
        RefreshUi();

        // Saved only when the ID changed, to avoid writing settings on every reconnect.
        if (_server.MyId is { } id && _settings.LastKnownId != id)
        {
            _settings.LastKnownId = id;
            _settings.Save();
        }

        // Richiesta di assistenza: collega questo PC all'appuntamento e aggiorna lo stato.
        if (_server.MyId is { } myId && _settings.PendingSupportId is { } pendingId && _settings.GetPendingSupportToken() is { } pendingToken)
        {
            // Links the online request to this device's current ID, which needs the ID, the
            // pending id and its token all present; a failure is retried at the next registration.
            try { await _supportApi.LinkDeviceAsync(pendingId, pendingToken, myId); }
            catch (SupportApiException) { } // Riproverà al prossimo giro.
        }

        if (_supportRequest is { } request)
        {
            // saveOnline is false, so no second online record is created, and showErrors is false,
            // so a reconnect raises no dialog.
            await SendSupportRequestAsync(request.Name, request.Message, null, null, false, false);
        }
        else if (_autoSupportPending)
        {
            // The startup request is consumed here only if the Shown handler has not done so
            // already.
            _autoSupportPending = false;
            await AskForSupportAsync(string.IsNullOrWhiteSpace(_options.CustomerName));
        }

        if (_server.TechnicianName is not null)
        {
            // Technicians load the current request list once registered; failures are ignored, and
            // the list waits for the next change event.
            try { ShowSupportRequests(await _server.GetSupportRequestsAsync()); } catch { }
        }
    }

    // Un secondo avvio ha inoltrato le sue opzioni a questa istanza: niente secondo processo.
    public async Task HandleForwardedOptionsAsync(StartupOptions options)
    {
        // Brings the window forward for every forwarded start, even when nothing else happens.
        BringToFront();
        // The OR keeps the flag on once any start has asked for it.
        _closeWhenDone |= options.CloseWhenDone;
        // A forwarded request is honoured only when no session runs and nothing is pending. In
        // assistant mode the service must also not be assisting already.
        if (options.RequestSupport && _hostSession is null && !HasSupportRequest
            && (!_agentMode || _agent is not { Assistenza: true }))
        {
            // Passes the forwarded options so their name and message are used instead of this
            // instance's.
            await AskForSupportAsync(string.IsNullOrWhiteSpace(options.CustomerName), options);
        }
    }

    // Una volta sola per volta: la richiesta automatica attende con un "await" mentre l'utente ha magari già premuto il pulsante, e senza questa riga i dialoghi si accumulavano.
    private async Task AskForSupportAsync(bool interactive, StartupOptions? options = null)
    {
        // A second call while one is running returns at once; it is not queued.
        if (_askingSupport)
            return;

        _askingSupport = true;
        try
        {
            await AskForSupportCoreAsync(interactive, options);
        }
        finally
        {
            // Cleared in finally so that an exception in the flow does not block later requests.
            _askingSupport = false;
        }
    }

    private async Task AskForSupportCoreAsync(bool interactive, StartupOptions? options)
    {
        // Example: when started with a customer name, callers pass interactive as false and the
        // request goes out without a dialog; with no name, the dialog opens.
        options ??= _options;
        // The name is cleaned and cut to MaxNameLength. When the options give none, the saved name
        // is used, and after that an empty string.
        var name = Limits.CleanText(options.CustomerName, Limits.MaxNameLength) ?? _settings.CustomerName ?? "";
        var message = Limits.CleanText(options.Message, Limits.MaxMessageLength);
        // Nothing sets a preference in this flow, so it is always sent as null.
        string? preference = null;
        var email = _settings.CustomerEmail;

        // A blank name forces the dialog even when interactive is false, and cancelling the dialog
        // sends nothing.
        if (interactive || string.IsNullOrWhiteSpace(name))
        {
            using var form = new SupportRequestForm(name, message, email);
            if (form.ShowDialog(this) != DialogResult.OK)
                return;

            (name, message, email) = (form.CustomerName, form.Message, form.Email);
        }

        // Settings are written only when the name or the email actually changed.
        if (_settings.CustomerName != name || _settings.CustomerEmail != email)
        {
            _settings.CustomerName = name;
            _settings.CustomerEmail = email;
            _settings.Save();
        }

        await SendSupportRequestAsync(name, message, preference, email, showErrors: true, saveOnline: true);
    }

    private async Task SendSupportRequestAsync(string name, string? message, string? preference, string? email, bool showErrors, bool saveOnline)
    {
        // In assistant mode the service sends the request and the method stops there.
        if (_agentMode)
        {
            // Il servizio manda richiesta e appuntamento e resta lui a controllarne l'esito: l'ID col quale si identifica è stabile, quindi conserva il posto in coda.
            if (await AgentCommandAsync(new { comando = "richiedi", nome = name, messaggio = message, preferenza = preference, email, app = "Torvizo Helper" }))
                LocalSessionLog.Write("Richiesta di assistenza inviata tramite il servizio (" + name + ")");
            return;
        }

        // Otherwise up to two channels are tried: the support API online record when saveOnline is
        // set, and the live server when connected.
        string? onlineError = null;
        string? liveError = null;
        var onlineOk = false;

        if (saveOnline)
        {
            // Via internet: la richiesta resta salvata online anche se non siamo in rete.
            try
            {
                var created = await _supportApi.CreateAsync(name, message, preference, email, _server.MyId ?? _settings.LastKnownId);
                // Storing the id and token makes HasSupportRequest true even without the live
                // server, and it clears any appointment of an earlier request.
                _settings.SetPendingSupport(created.Id, created.Token);
                _appointment = null;
                onlineOk = true;
            }
            catch (SupportApiException ex) { onlineError = ex.Message; }
        }

        var liveOk = false;
        if (_server.IsConnected)
        {
            try
            {
                // The server returns null on success and error text otherwise.
                liveError = await _server.RequestSupportAsync(name, message);
                liveOk = liveError is null;
            }
            catch (Exception ex) { liveError = "Errore di comunicazione con il server: " + ex.Message; }
        }

        // Only a live success sets _supportRequest, so only that one is re-sent on reconnect.
        if (liveOk)
            _supportRequest = (name, message);

        // One working channel is enough. Example: offline with the online save working, the
        // request counts as sent and no dialog appears. If both fail, the online error is shown
        // first, then the live one, then a generic note.
        if (onlineOk || liveOk)
        {
            LocalSessionLog.Write("Richiesta di assistenza inviata (" + name + ")");
        }
        else if (showErrors)
        {
            MessageBox.Show(this, "La richiesta non è partita: " + (onlineError ?? liveError ?? "server non raggiungibile."),
                AppEdition.Name, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        RefreshUi();
    }

    private async Task CancelSupportAsync()
    {
        // In assistant mode the service does the cancelling.
        if (_agentMode)
        {
            await AgentCommandAsync(new { comando = "annulla" });
            return;
        }

        // The id and token are read before SetPendingSupport clears them.
        var pendingId = _settings.PendingSupportId;
        var pendingToken = _settings.GetPendingSupportToken();
        // Local state is cleared and the screen updated before any network call, so cancelling
        // takes effect at once even when the calls fail.
        _supportRequest = null;
        _appointment = null;
        _settings.SetPendingSupport(null, null);
        LocalSessionLog.Write("Richiesta di assistenza annullata");
        RefreshUi();

        // The server cancel and the online cancel are both best effort, and their errors are
        // ignored.
        try { await _server.CancelSupportAsync(); } catch { }
        if (pendingId is { } pendingCancelId && pendingToken is not null)
        {
            try { await _supportApi.CancelAsync(pendingCancelId, pendingToken); }
            catch (SupportApiException) { } // Scade da sola se non si riesce a raggiungere il server adesso.
        }
    }

    private async Task RefreshAppointmentAsync()
    {
        // There is nothing to check without both a pending id and its token.
        if (_settings.PendingSupportId is not { } pendingId || _settings.GetPendingSupportToken() is not { } pendingToken)
            return;

        try
        {
            var updated = await _supportApi.GetStatusAsync(pendingId, pendingToken);
            // The previous time is read before the overwrite so a change can be detected.
            var previous = _appointment?.Appuntamento;
            _appointment = updated;

            // A missing request, or one in the "chiusa" state, is forgotten locally.
            if (updated is null || updated.Stato == "chiusa")
            {
                _settings.SetPendingSupport(null, null);
                _appointment = null;
            }
            else if (updated.Appuntamento is { } at && at != previous)
            {
                // Logged and flashed only when the appointment time is new or has changed.
                LocalSessionLog.Write($"Appuntamento fissato per {at.ToLocalTime():dd/MM/yyyy HH:mm}");
                FlashWindow.Flash(this);
            }
        }
        catch (SupportApiException ex) when (ex.Message.StartsWith("Richiesta non trovata"))
        {
            // An error whose message starts with "Richiesta non trovata" also drops the pending
            // request; other API errors keep it for the next poll.
            _settings.SetPendingSupport(null, null);
            _appointment = null;
        }
        catch (SupportApiException) { } // Senza rete si riprova tra poco.

        RefreshUi();
    }

    // ---- Richiesta in arrivo (host) --------------------------------------------------------

    private void HandleIncomingRequest(string sessionId, string viewerId, int timeoutSeconds, string? technicianName)
    {
        // When busy with a session or a consent dialog, the new request is declined straight away.
        if (_hostSession is not null || _consent is not null)
        {
            // Occupato: declina, così il tecnico viewer non resta in attesa.
            _server.RespondAsync(sessionId, accept: false);
            return;
        }

        var description = HostSession.Describe(viewerId, technicianName);
        LocalSessionLog.Write("Richiesta di controllo da " + description);
        // The dialog is told whether this PC has a pending request; the timeout comes from the
        // server.
        var consent = new ConsentForm(sessionId, viewerId, technicianName, timeoutSeconds, HasSupportRequest);
        _consent = consent;
        consent.FormClosed += async (_, _) =>
        {
            // A dialog closed by OnConnectionLostAsync or HandleSessionEnded has already been
            // removed from _consent, so its handler stops here without answering.
            if (_consent != consent) return;
            _consent = null;
            // Only a Yes result counts as acceptance; any other way of closing is sent as a
            // refusal.
            var accept = consent.DialogResult == DialogResult.Yes;
            LocalSessionLog.Write(accept ? "Richiesta ACCETTATA" : "Richiesta rifiutata");
            bool started;
            // If the answer cannot be sent, nothing else happens.
            try { started = await _server.RespondAsync(sessionId, accept); }
            catch { return; }

            // The session starts only when the server confirms that the request was still valid.
            if (accept && started)
                StartHostSession(sessionId, viewerId, technicianName);
            else if (accept)
                LocalSessionLog.Write("Sessione non avviata: la richiesta non era più valida");
        };
        // Shown modeless so the main window keeps handling server events while the customer
        // decides.
        consent.Show();
    }

    private void StartHostSession(string sessionId, string viewerId, string? technicianName)
    {
        // The support request is fulfilled by this session, so every trace of it is cleared.
        _supportRequest = null;
        _appointment = null;
        _settings.SetPendingSupport(null, null);

        _hostSession = new HostSession(_server, sessionId, viewerId, technicianName);
        _hostSession.Start();

        // The lambdas below capture this local, so they always target this session and not a later
        // value of _hostSession.
        var session = _hostSession;
        // Local clipboard text goes to the technician as Clipboard control messages.
        _hostClipboard = new ClipboardSync(text => session.SendControlAsync(new ControlMessage(ControlKinds.Clipboard, text)));
        // Without a technician name, the banner shows the viewer's formatted ID.
        _banner = new SessionBanner(technicianName ?? "ID " + FormatId(viewerId));
        _banner.StopRequested += async () => await EndHostSessionAsync(notifyServer: true, logMessage: "Sessione interrotta dal cliente");

        // File transfer runs in host mode and asks the server for a ticket per file id within this
        // session.
        _hostFiles = new FileTransfer(m => session.SendControlAsync(m), isHost: true, null, id => _server.GetFileTicketAsync(session.SessionId, id));
        // Capacità prima dei messaggi sui file: il tecnico deve sapere da subito che può approvare il trasferimento.
        session.SendControlAsync(new ControlMessage(ControlKinds.Capabilities, FileTransfer.Capability));
        var banner = _banner;
        // Each file activity note is written to the log and shown on the banner.
        _hostFiles.Activity += note => { LocalSessionLog.Write(note); banner.SetNote(note); };

        _banner.Show();
        RefreshUi();
    }

    private async Task EndHostSessionAsync(bool notifyServer, string logMessage)
    {
        var host = _hostSession;
        // Does nothing without a session, so repeated calls from the button, the banner, a server
        // end or a lost connection do nothing after the first.
        if (host is null) return;

        host.Stop();
        // Fields are cleared before the await below, so a call arriving meanwhile returns early.
        _hostSession = null;
        _hostClipboard?.Dispose();
        _hostClipboard = null;
        _hostFiles?.Dispose();
        _hostFiles = null;
        _banner?.CloseBanner();
        _banner = null;

        LocalSessionLog.Write(logMessage);
        RefreshUi();

        // notifyServer is false when the server ended the session or the connection is gone.
        if (notifyServer)
        {
            try { await _server.EndSessionAsync(host.SessionId); } catch { }
        }
        // With close-when-done set, the app closes after any session end, including one caused by
        // a lost connection.
        if (_closeWhenDone) Close();
    }

    // ---- Accesso non presidiato (host) ----------------------------------------------------

    private async Task OpenUnattendedSetupAsync()
    {
        try
        {
            // La configurazione la fa questo stesso exe, con i diritti di amministratore.
            var psi = new System.Diagnostics.ProcessStartInfo(Application.ExecutablePath, "--non-presidiato")
            {
                UseShellExecute = true, Verb = "runas"
            };
            // Waits for the elevated process to exit so that the link text refreshed below
            // reflects the new configuration; Start may return null, which skips the wait.
            using var proc = System.Diagnostics.Process.Start(psi);
            if (proc is not null) await proc.WaitForExitAsync();
        }
        catch (System.ComponentModel.Win32Exception) { return; } // UAC annullato.
        // Reached only when the process could be started; a Win32Exception from Start returns
        // before this line.
        RefreshUi();
    }

    // ---- Autenticazione PAKE con password sul viewer ---------------------------------------

    private async Task HandleAuthAsync(string sessionId, AuthMessage message)
    {
        // Acts only for an open viewer window of this session.
        if (!_viewers.TryGetValue(sessionId, out var viewer) || viewer.IsDisposed)
            return;

        switch (message.Kind)
        {
            case AuthKinds.Result:
                // A "bloccato" proof means the remote PC has locked unattended access, and the
                // saved password is kept. Every other Result is handled as a wrong password: the
                // password saved for that remote ID is erased before the message.
                if (message.Proof == "bloccato")
                {
                    viewer.ShowWaiting("Troppe password sbagliate: l'accesso non presidiato di questo PC è bloccato per 15 minuti. Se il cliente è davanti al PC può accettare a mano.");
                    return;
                }
                // Password sbagliata: l'eventuale password salvata era obsoleta.
                _settings.SetUnattendedPassword(viewer.RemoteId, null);
                viewer.ShowWaiting("Password non corretta (dimenticata da questo PC). Se il cliente è davanti al PC può accettare a mano, altrimenti chiudi questa finestra e ricollegati con la password giusta.");
                return;

            case AuthKinds.Challenge:
                byte[] salt, nonce;
                try
                {
                    // A missing or malformed base64 value drops the challenge silently.
                    salt = Convert.FromBase64String(message.Salt ?? "");
                    nonce = Convert.FromBase64String(message.Nonce ?? "");
                }
                catch (FormatException) { return; }
                // Salt and nonce must each be 16 to 64 bytes, and the iteration count must be
                // within the AuthKinds range. An 8-byte salt, for example, ends the exchange with
                // no reply.
                if (salt.Length is < 16 or > 64 || nonce.Length is < 16 or > 64 || message.Iterations is < AuthKinds.MinIterations or > AuthKinds.MaxIterations)
                    return;

                // Uses the password saved for this remote ID, or else asks for one.
                var password = _settings.GetUnattendedPassword(viewer.RemoteId);
                if (password is null)
                {
                    using var dialog = new UnattendedPasswordForm(viewer.RemoteId);
                    // Cancelling the dialog, or the viewer closing meanwhile, leaves the viewer
                    // waiting for manual acceptance.
                    if (dialog.ShowDialog(viewer) != DialogResult.OK || viewer.IsDisposed)
                    {
                        viewer.ShowWaiting("In attesa che il cliente accetti la connessione...");
                        return;
                    }
                    password = dialog.Password;
                    // Saved only when the user ticked Remember.
                    if (dialog.Remember)
                        _settings.SetUnattendedPassword(viewer.RemoteId, password);
                }

                viewer.ShowWaiting("Verifica della password dell'accesso non presidiato...");
                // PBKDF2 ~1s: fuori dal thread dell'interfaccia.
                var proof = await Task.Run(() => UnattendedCrypto.Proof(UnattendedCrypto.DeriveKey(password, salt, message.Iterations), sessionId, nonce));
                try
                {
                    // The proof goes back base64-encoded, and send errors show a message instead
                    // of escaping. Any other message kind is ignored by the switch.
                    await _server.SendAuthAsync(sessionId, new AuthMessage(AuthKinds.Response, Proof: Convert.ToBase64String(proof)));
                }
                catch { viewer.ShowWaiting("Errore di comunicazione con il server."); }
                break;
        }
    }

    private void ShowSupportRequests(List<SupportRequestInfo> requests)
    {
        // The selected request's device id is remembered so that the rebuilt list can reselect it.
        var selected = _requestsList.SelectedItems.Count > 0 ? (string)_requestsList.SelectedItems[0].Tag! : null;

        // BeginUpdate and EndUpdate hold repaints while the list is cleared and refilled.
        _requestsList.BeginUpdate();
        _requestsList.Items.Clear();
        foreach (var request in requests)
        {
            // Whole minutes since creation. Ages below 1 show "ora" and ages below 60 show "N
            // min"; above that, whole hours come from integer division, so 125 minutes shows "2
            // h".
            var ageMinutes = (int)(DateTimeOffset.UtcNow - request.CreatedAt).TotalMinutes;
            var item = new ListViewItem(new[]
            {
                request.CustomerName,
                request.ComputerName ?? "",
                ageMinutes < 1 ? "ora" : ageMinutes < 60 ? $"{ageMinutes} min" : $"{ageMinutes / 60} h",
                request.Busy ? "in corso" : "in attesa"
            })
            {
                // The device id in Tag is the ID that a connect uses.
                Tag = request.DeviceId,
                // I testi arrivano da chi ha aperto la richiesta: un nome o una riga inventati potrebbero fingere informazioni verificate, quindi le etichette le decide questa app e i testi del cliente stanno dentro etichette chiare.
                ToolTipText = "Nome indicato dal cliente (non verificato)" + "\nID " + FormatId(request.DeviceId)
                    + (request.Ip is null ? "" : "\nIndirizzo internet: " + request.Ip)
                    + (request.Message is null ? "" : "\nProblema: " + request.Message),
                ForeColor = request.Busy ? Color.Gray : ForeColor
            };
            _requestsList.Items.Add(item);
            if ((string)item.Tag! == selected)
                item.Selected = true;
        }
        _requestsList.ShowItemToolTips = true;
        _requestsList.EndUpdate();
        // The selection may be gone if that request left the list, so the button state is
        // recomputed. The flash below fires on every update that still holds a free request while
        // the window lacks focus.
        _connectRequestButton.Enabled = _requestsList.SelectedItems.Count > 0;

        // Avviso solo per richieste libere, e solo se la finestra non è davanti a voi.
        if (requests.Any(r => !r.Busy) && !ContainsFocus)
            FlashWindow.Flash(this);
    }

    private async Task ConnectToSelectedRequestAsync()
    {
        // Does nothing when no row is selected.
        if (_requestsList.SelectedItems.Count > 0)
            await ConnectToRemoteAsync((string)_requestsList.SelectedItems[0].Tag!);
    }

    private async Task ConnectToRemoteAsync(string text)
    {
        // Toglie spazi e trattini così si può anche incollare l'ID con gruppi.
        var targetId = new string([.. text.Where(char.IsDigit)]);

        // Only digits are kept, so "452-836 172" becomes "452836172"; anything other than nine
        // digits is refused before the server is contacted.
        if (targetId.Length != 9)
        {
            MessageBox.Show(this, "L'ID deve avere 9 cifre.", AppEdition.Name, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // All three connect buttons are disabled during the request, so a double click cannot open
        // two sessions.
        _connectButton.Enabled = _connectRequestButton.Enabled = _guestConnectButton.Enabled = false;
        try
        {
            var result = await _server.RequestConnectionAsync(targetId);
            // A failed result, or one without a session id, shows the server's error or a generic
            // one.
            if (!result.Ok || result.SessionId is null)
            {
                MessageBox.Show(this, result.Error ?? "Connessione non riuscita.", AppEdition.Name,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The viewer is registered in _viewers before it is shown, so accept, frame and
            // control events for its session reach it, and closing the window removes the entry.
            var viewer = new ViewerForm(_server, result.SessionId, targetId);
            viewer.FormClosed += (_, _) => _viewers.TryRemove(viewer.SessionId, out _);
            _viewers[result.SessionId] = viewer;
            viewer.Show();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Errore di comunicazione con il server:\n" + ex.Message,
                AppEdition.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // The buttons come back according to the connection and the list selection.
            _connectButton.Enabled = _guestConnectButton.Enabled = _server.IsConnected;
            _connectRequestButton.Enabled = _requestsList.SelectedItems.Count > 0;
        }
    }

    /// <summary>Arriva dal thread di ascolto del server: decifra là e passa all'interfaccia solo l'immagine pronta.</summary>
    private void HandleFrame(string sessionId, long seq, byte[] packet)
    {
        // Scarta senza decifrare: questo percorso gira quanto la rete regge, l'interfaccia no.
        if (!_viewers.TryGetValue(sessionId, out var target))
            return;
        // Increment returns the new count. With four frames already waiting, the fifth brings it
        // to 5, is undone and dropped, so at most four decoded frames queue per viewer.
        if (target.PendingFrames.Increment() > 4)
        {
            target.PendingFrames.Decrement();
            return;
        }

        FramePacket.Decoded frame;
        // Decoding happens here, on the listening thread.
        try { frame = FramePacket.Read(packet); }
        catch (InvalidDataException)
        {
            target.PendingFrames.Decrement();
            // Senza questo avviso il viewer risponde "ricevuto", lo host non rimanda mai il keyframe e resta su uno schermo fermo per sempre.
            OnUi(() => target.OnBadFrame(seq));
            return;
        }

        // The counter is released on the UI thread when the frame is used; a frame for a viewer
        // closed meanwhile is disposed instead.
        OnUi(() =>
        {
            target.PendingFrames.Decrement();
            if (!target.IsDisposed) target.ApplyFrame(seq, frame);
            else frame.Dispose();
        });
    }

    private void CloseViewer(string sessionId, string message)
    {
        // Removing the entry first means each session is closed and reported once; an unknown or
        // already closed session shows nothing.
        if (!_viewers.TryRemove(sessionId, out var viewer))
            return;

        viewer.Close();
        MessageBox.Show(this, message, AppEdition.Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private async Task EditTechnicianCodeAsync()
    {
        // The dialog is told whether a code is already stored.
        using var form = new TechnicianCodeForm(_settings.GetTechnicianCode() is not null);
        if (form.ShowDialog(this) != DialogResult.OK)
            return;

        // Stored locally before it is sent, so the code is kept even when the server call fails.
        _settings.SetTechnicianCode(form.Code);
        try
        {
            await _server.SetTechnicianCodeAsync(form.Code);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Errore di comunicazione con il server:\n" + ex.Message,
                AppEdition.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        RefreshUi();

        // The rejection warning appears only when a code was entered.
        if (form.Code is not null && _server.TechnicianCodeRejected)
            MessageBox.Show(this, "Il codice non è valido o è stato disattivato.", AppEdition.Name,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    // ---- Controllo remoto (appunti e negoziazione qualità) -----------------------------------

    private async Task OnConnectionLostAsync()
    {
        // Senza il server non si può confermare né rifiutare la richiesta: chiudila.
        if (_consent is { } consent)
        {
            // _consent is cleared before Close so the dialog's handler does not try to answer a
            // server that is gone.
            _consent = null;
            consent.Close();
        }

        // L'assistenza in corso non sopravvive alla caduta del server.
        await EndHostSessionAsync(notifyServer: false, logMessage: "Sessione terminata: connessione al server persa");

        // A snapshot of the keys is taken because CloseViewer removes entries while the loop runs;
        // each viewer shows its own message.
        foreach (var sessionId in _viewers.Keys.ToList())
            CloseViewer(sessionId, "Connessione al server persa: la sessione è terminata.");

        RefreshUi();
    }

    private void HandleControl(string sessionId, ControlMessage message)
    {
        // Messages for the active host session are handled here by kind. Others go to the viewer
        // window of that session, and unknown sessions are ignored.
        if (_hostSession?.SessionId == sessionId)
        {
            switch (message.Kind)
            {
                case ControlKinds.Clipboard:
                    _hostClipboard?.SetFromRemote(message.Text);
                    break;
                case ControlKinds.SelectMonitor:
                    _hostSession.SelectMonitor(message.Number);
                    break;
                case ControlKinds.Quality:
                    _hostSession.SetQuality(message.Number);
                    break;
                // Capabilities go to both the host session and the file transfer.
                case ControlKinds.Capabilities:
                    _hostSession.SetCapabilities(message.Text);
                    _hostFiles?.OnPeerCapabilities(message.Text);
                    break;
                // Other kinds reach the file transfer only when FileTransfer recognises them; the
                // rest are dropped.
                default:
                    if (FileTransfer.IsFileKind(message.Kind))
                        _hostFiles?.Handle(message);
                    break;
            }
        }
        else if (_viewers.TryGetValue(sessionId, out var viewer))
        {
            viewer.HandleControl(message);
        }
    }

    // Tiene il quadro delle richieste aggiornato anche senza toccare la finestra, e avvisa quando ne arriva una nuova. Il count da solo basta: è già legato alla finestra dei tecnici e alla scadenza sul lato server, e attira lo sguardo solo la prima volta che si vede una richiesta libera e non presa in carico.
    private async Task PollAsync()
    {
        // Every edition refreshes its own pending request; only technicians go on to the list.
        await RefreshAppointmentAsync();

        if (!_supportApi.IsTechnician)
            return;

        try
        {
            var all = await _supportApi.ListAsync();
            // Requests in the "nuova" state are the new ones counted in the button.
            var pending = all.Count(r => r.Stato == "nuova");
            // Conta per i promemoria attivi in questo momento; anche quelli "programmata" che non sono ancora scattati vanno ricordati.
            var now = DateTimeOffset.Now;
            // Counts scheduled appointments from 30 minutes ago to 2 hours ahead. At 10:00, one at
            // 9:40 counts and one at 12:30 does not.
            var soon = all.Count(r => r.Stato == "programmata" && r.Appuntamento is { } at
                && at > now.AddMinutes(-30) && at < now.AddHours(2));
            _appointmentsButton.Text = "Richieste e appuntamenti" + (pending > 0 ? $" ({pending} nuove)" : "")
                + (soon > 0 ? $" - {soon} a breve" : "");
            _appointmentsButton.ForeColor = pending > 0 ? Color.Firebrick : ForeColor;

            // Flashes only when the count grew since the last poll, and never on the first poll.
            if (_lastNewRequests >= 0 && pending > _lastNewRequests)
                FlashWindow.Flash(this);
            _lastNewRequests = pending;

            // An open appointments window is reloaded with each poll.
            if (_appointmentsForm is { IsDisposed: false })
                await _appointmentsForm.LoadAsync();
        }
        catch (SupportApiException ex)
        {
            // On error, the button shows the message with its trailing full stops removed.
            _appointmentsButton.Text = "Richieste e appuntamenti (" + ex.Message.TrimEnd('.') + ")";
        }
    }

    private async Task UpdateNowAsync(bool app, bool server, bool clients)
    {
        // Steps run one after another in the order app, server, customer PCs, and their results
        // are gathered into one message.
        var lines = new List<string>();
        // The app check runs only in the technician edition, where _updater is set.
        if (app && _updater is not null)
            lines.Add("App del tecnico: " + await _updater.CheckNowAsync());
        if (server)
        {
            var reply = await _server.RequestServerUpdateAsync();
            // An empty or missing reply gets a fallback text.
            lines.Add("Server: " + (reply is { Length: > 0 } ? reply : "non raggiungibile o troppo vecchio per questo pulsante (si aggiorna comunque da solo entro 4 ore)."));
        }
        if (clients)
        {
            var sent = await _server.RequestUpdateNowAsync();
            // A negative value means the server could not be reached; otherwise it is the number
            // of PCs the request was sent to.
            lines.Add("PC dei clienti: " + sent switch
            {
                < 0 => "server non raggiungibile.",
                0 => "nessun PC collegato in questo momento (gli altri si aggiornano da soli entro 4 ore).",
                1 => "richiesta mandata a 1 PC collegato: si aggiorna entro qualche minuto.",
                _ => $"richiesta mandata a {sent} PC collegati: si aggiornano entro qualche minuto."
            });
        }
        MessageBox.Show(this, string.Join("\n\n", lines), "Aggiorna ora", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// A single health window, reused while it is open.
    /// </summary>
    private HealthForm? _healthForm;

    private void OpenHealth()
    {
        if (_healthForm is { IsDisposed: false })
        {
            _healthForm.Activate();
            return;
        }
        // Given ConnectToRemoteAsync so that connections started from it go through the same ID
        // check and viewer registration.
        _healthForm = new HealthForm(_server, ConnectToRemoteAsync);
        _healthForm.Show(this);
    }

    private void OpenAppointments()
    {
        if (_appointmentsForm is { IsDisposed: false })
        {
            _appointmentsForm.Activate();
            return;
        }
        _appointmentsForm = new AppointmentsForm(_supportApi, ConnectToRemoteAsync);
        // Polling when the window closes refreshes the button counts at once.
        _appointmentsForm.FormClosed += async (_, _) => await PollAsync();
        _appointmentsForm.Show(this);
    }

    /// <summary>
    /// Exactly one of three things ends here: a pending consent, the active host session, or a
    /// viewer session.
    /// </summary>
    private async void HandleSessionEnded(string sessionId, string reason)
    {
        if (_consent?.SessionId == sessionId)
        {
            // _consent is cleared before Close so the dialog's handler sends no answer.
            var dialog = _consent;
            _consent = null;
            dialog.Close();
            LocalSessionLog.Write("Richiesta chiusa: " + reason);
        }
        else if (_hostSession?.SessionId == sessionId)
        {
            await EndHostSessionAsync(notifyServer: false, logMessage: "Sessione terminata: " + reason);
        }
        else
        {
            // Any other session id goes to CloseViewer, which ignores ids it does not know.
            CloseViewer(sessionId, reason);
        }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Asks only when the user closes the window during a host session. EndHostSessionAsync
        // clears _hostSession before its own Close, so that close raises no question.
        if (_hostSession is not null && e.CloseReason == CloseReason.UserClosing)
        {
            var answer = MessageBox.Show(this,
                "Un tecnico sta controllando questo PC. Chiudendo l'app l'assistenza si interrompe. Chiudere?",
                AppEdition.Name, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
            // No is the default button, and anything but Yes cancels the close.
            if (answer != DialogResult.Yes)
            {
                e.Cancel = true;
                return;
            }
        }

        base.OnFormClosing(e);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        base.OnFormClosed(e);
        // A session still running is stopped here without notifying the server.
        if (_hostSession is not null)
        {
            _hostSession.Stop();
            LocalSessionLog.Write("Sessione terminata: app chiusa");
        }
        _hostClipboard?.Dispose();
        _hostFiles?.Dispose();
        _banner?.CloseBanner();
        _pollTimer.Dispose();
        _updater?.Dispose();
        // Waits at most two seconds for the connection to shut down and ignores its errors, so
        // closing waits on it no longer than that.
        try { _server.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(2)); } catch { }
    }
}
