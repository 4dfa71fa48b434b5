/*
 * Shows the health of the PCs under contract as a sortable list in one window, and shares colour,
 * text, date and list helpers with other health views. HealthUi.TicketCache hands a report-access
 * ticket to HealthApi and fetches a new one only near expiry. HealthForm reloads the list when
 * shown, then every minute and after each change, and pushes each fresh status into any open
 * PcDetailForm in its _details map. The buttons run single-PC actions (edit, connect, open) or
 * multi-PC actions (remove, signed commands). Signed commands need EnsureCommandKey, which imports
 * the key once, and an unlocked key per send.
 */
using Torvizo.Shared;

namespace Torvizo.Desktop;

// Colori e testi dei livelli di salute, comuni a elenco, scheda e riepilogo.
internal static class HealthUi
{
    /// <summary>
    /// Takes a nullable level so callers can pass null for a PC that is not monitored; null and any
    /// unknown level both fall to gray.
    /// </summary>
    public static Color LevelColor(string? level) => level switch
    {
        "rosso" => Color.FromArgb(220, 38, 38),
        "giallo" => Color.FromArgb(202, 138, 4),
        "verde" => Color.FromArgb(22, 163, 74),
        _ => Color.Gray,
    };

    public static Color LevelBack(string level) => level switch
    {
        "rosso" => Color.FromArgb(254, 226, 226),
        "giallo" => Color.FromArgb(254, 249, 195),
        "verde" => Color.FromArgb(220, 252, 231),
        _ => Color.FromArgb(243, 244, 246),
    };

    public static string LevelText(string level) => level switch
    {
        "rosso" => "● Problemi gravi",
        "giallo" => "● Da controllare",
        "verde" => "● Tutto bene",
        _ => "● Nessun dato",
    };

    /// <summary>
    /// Relative age for recent times, absolute local date after a day; for example 45 minutes gives
    /// "45 min fa" and 90 minutes gives "1 ore fa", because the cast to int truncates 1.5 hours to
    /// 1.
    /// </summary>
    public static string When(DateTimeOffset? at)
    {
        if (at is null)
            return "mai";
        var ago = DateTimeOffset.Now - at.Value;
        // A timestamp slightly in the future gives a negative span, which is also under 2 minutes
        // and shows as "adesso".
        if (ago.TotalMinutes < 2) return "adesso";
        if (ago.TotalMinutes < 60) return $"{(int)ago.TotalMinutes} min fa";
        if (ago.TotalHours < 24) return $"{(int)ago.TotalHours} ore fa";
        return at.Value.ToLocalTime().ToString("dd/MM/yyyy HH:mm");
    }

    public static string Date(DateTimeOffset? at) =>
        at?.ToLocalTime().ToString("dd/MM/yyyy HH:mm") ?? "—";

    /// <summary>
    /// Three-state display: null shows a dash, otherwise the caller's own yes/no words.
    /// </summary>
    public static string YesNo(bool? value, string yes = "Sì", string no = "No") =>
        value is null ? "—" : value.Value ? yes : no;

    // Un elenco a dettagli con le colonne indicate.
    public static ListView Details(params (string Name, int Width)[] columns)
    {
        // HideSelection is off so the selected rows stay highlighted while a dialog or another
        // window has focus.
        var list = new ListView { View = View.Details, FullRowSelect = true, Dock = DockStyle.Fill, HideSelection = false };
        foreach (var (name, width) in columns)
            list.Columns.Add(name, width);
        return list;
    }

    public static void AddPair(ListView list, string name, string value, string? level = null)
    {
        // A null value still shows a dash, although the parameter is not declared nullable.
        var item = new ListViewItem([name, value ?? "—"]);
        if (level is not null)
            item.BackColor = LevelBack(level);
        list.Items.Add(item);
    }

    // Il ticket di accesso ai rapporti va richiesto al server: lo tengo e lo rinnovo in silenzio poco prima che scada.
    public sealed class TicketCache(ServerConnection server)
    {
        /// <summary>
        /// Shared by every call made through one HealthApi, so in HealthForm all report calls reuse
        /// the same ticket until it is close to expiring.
        /// </summary>
        private HealthTicket? _ticket;

        public async Task<HealthTicket> GetAsync()
        {
            // Expires is in Unix seconds. A new ticket is fetched when there is none or when fewer
            // than 10 minutes remain, so a request never starts with a ticket about to lapse.
            if (_ticket is null || DateTimeOffset.FromUnixTimeSeconds(_ticket.Expires) - DateTimeOffset.UtcNow <
                TimeSpan.FromMinutes(10))
            {
                _ticket = await server.GetTechnicianHealthTicketAsync();
            }

            return _ticket;
        }
    }
}

// La lista dei PC in contratto: stoplight di salute e come gestirli (aggiungi, modifica, riepilogo, avvisi).
internal sealed class HealthForm : Form
{
    private readonly ServerConnection _server;
    private readonly Func<string, Task> _connect;
    private readonly HealthApi _api;
    /// <summary>
    /// Blocks a second reload while one is still running, for example when the timer fires during a
    /// click on "Aggiorna".
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Bold font for the status column, made on the first load and disposed when the form closes.
    /// </summary>
    private Font? _bold;

    private readonly ListView _list = HealthUi.Details(
        ("Stato", 130), ("Cliente", 170), ("Computer", 120), ("ID", 95), ("Online", 60), ("Ultimo rapporto", 115), ("Problemi", 380));

    private readonly Label _status = new() { AutoSize = true, ForeColor = Color.DimGray, Padding = new Padding(0, 6, 0, 0) };
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 60_000 };
    /// <summary>
    /// Device ID to open detail window, so each PC has at most one detail window; entries leave on
    /// close or when the PC is removed.
    /// </summary>
    private readonly Dictionary<string, PcDetailForm> _details = [];

    public HealthForm(ServerConnection server, Func<string, Task> connect)
    {
        _server = server;
        _connect = connect;
        // The API gets only the ticket getter, so it never has to handle expiry itself.
        _api = new HealthApi(new HealthUi.TicketCache(server).GetAsync);
        Text = "PC in contratto - salute";
        Icon = AppIcon.Value;
        Font = new Font("Segoe UI", 10f);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(1120, 520);
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new Size(700, 320);

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(8, 8, 8, 0) };
        Btn("Aggiungi PC...", () => EditAsync(null));
        Btn("Modifica...", () =>
        {
            var ps = Single();
            return ps is null ? Task.CompletedTask : EditAsync(ps);
        });
        Btn("Rimuovi...", RemoveSelectedAsync);
        Btn("Apri scheda", () =>
        {
            OpenSelected();
            return Task.CompletedTask;
        });
        Btn("Collegati", () =>
        {
            var ps = Single();
            return ps is null ? Task.CompletedTask : _connect(ps.DeviceId);
        });
        Btn("Aggiorna", LoadAsync);
        Btn("Comando ai PC selezionati...", CommandToSelectedAsync);
        Btn("Aggiorna Helper su tutti i PC", UpdateAllAsync);
        Btn("Riepilogo mensile...", () =>
        {
            using var f = new MonthlyReportForm(_api,
                _list.Items.Cast<ListViewItem>().Select(i => i.Tag).OfType<HealthStatus>().ToList());
            f.ShowDialog(this);
            return Task.CompletedTask;
        });
        Btn("Prova avvisi", TestAlertsAsync);
        // Added after all the buttons, so the status text sits at the end of the button row.
        buttons.Controls.Add(_status);

        _list.MultiSelect = true;
        _list.DoubleClick += (_, _) => OpenSelected();

        var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8) };
        panel.Controls.Add(_list);
        Controls.Add(panel);
        // Added after the fill panel so the toolbar takes the top edge first and the list fills
        // what remains.
        Controls.Add(buttons);

        _timer.Tick += async (_, _) => await LoadAsync();
        // The first load runs when the window appears, and the one-minute timer starts only after
        // it, so the first tick cannot overlap it.
        Shown += async (_, _) => { await LoadAsync(); _timer.Start(); };
        FormClosed += (_, _) => { _timer.Dispose(); _bold?.Dispose(); };

        // Each button awaits its action in the click handler, so actions must handle their own
        // errors to avoid reaching the UI thread unhandled.
        Button Btn(string text, Func<Task> action)
        {
            var b = new Button { Text = text, AutoSize = true };
            b.Click += async (_, _) => await action();
            buttons.Controls.Add(b);
            return b;
        }
    }

    // Le operazioni che si fanno su un solo PC alla volta (modifica, collegati) prendono la selezione
    // se c'è una sola riga, altrimenti avvisano; niente eccezioni se non c'è nessuna selezione.
    private HealthStatus? Single()
    {
        if (_list.SelectedItems.Count > 1)
        {
            MessageBox.Show(this, "Seleziona un solo PC.", Text);
            return null;
        }
        // With no selection this returns null without a message, and callers then simply do
        // nothing.
        return Selected();
    }

    private async Task RemoveSelectedAsync()
    {
        var selected =
            _list.SelectedItems.Cast<ListViewItem>().Select(i => i.Tag).OfType<HealthStatus>().ToList();
        if (selected.Count == 0)
        {
            MessageBox.Show(this, "Seleziona nell'elenco il PC da togliere (Ctrl+clic per più PC).", Text);
            return;
        }

        // At most ten names are listed; with 13 selected the prompt shows ten lines plus "... e
        // altri 3".
        var names = string.Join("\n", selected.Take(10).Select(s => "• " + s.Impostazioni.Cliente + " – " + (s.Computer ?? s.DeviceId)));
        var more = selected.Count > 10 ? $"\n... e altri {selected.Count - 10}" : "";
        // Default button is No, so pressing Enter does not remove anything.
        var answer = MessageBox.Show(this,
            "Togliere dai PC in contratto?\n\n" + names + more +
            "\n\nIl PC smette di mandare rapporti e si cancellano su Cloudflare stato, storico, problemi, " +
            "registro dei comandi e analisi caricate (quelle già scaricate sul tuo PC restano). " +
            "Torvizo Helper resta installato: l'assistenza funziona come prima.\n\n" +
            "Se il contratto riprende, basta aggiungerlo di nuovo.",
            "Rimuovi dai PC in contratto", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
        if (answer != DialogResult.Yes)
            return;

        var errors = new List<string>();
        // Each PC is removed on its own; a failure is recorded and the loop goes on with the rest.
        foreach (var s in selected)
        {
            try
            {
                await _api.RemovePcAsync(s.DeviceId);
                // An open detail window for a removed PC is dropped from the map and closed.
                if (_details.Remove(s.DeviceId, out var detail))
                    detail.Close();
            }
            catch (Exception exception)
            {
                errors.Add((s.Computer ?? s.DeviceId) + ": " + exception.Message);
            }
        }
        // One reload after the whole batch, rather than one per PC.
        await LoadAsync();
        if (errors.Count > 0)
            MessageBox.Show(this, "Non rimossi:\n" + string.Join("\n", errors), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    private HealthStatus? Selected()
    {
        if (_list.SelectedItems.Count == 0)
            return null;
        // With several rows selected only the first counts.
        return _list.SelectedItems[0].Tag as HealthStatus;
    }

    private async Task LoadAsync()
    {
        if (_loading)
            return;
        _loading = true;
        _status.Text = "Aggiornamento...";
        try
        {
            var all = await _api.ListAsync();
            // One query for the online state of every listed device, turned into a set for quick
            // lookup per row.
            var online = (await _server.GetOnlineDevicesAsync(all.Select(s => s.DeviceId).ToList())).ToHashSet();
            // Read before the list is cleared, so the same PC can be selected again after the
            // reload; a multiple selection keeps only its first row.
            var selectedId = Selected()?.DeviceId;

            _list.BeginUpdate();
            _list.Items.Clear();
            // Prima quelli da controllare più in alto, poi per cliente.
            foreach (var s in all.OrderBy(s => s.Impostazioni.Attivo ? 0 : 1).ThenBy(s => s.Livello switch
                     {
                         "rosso" => 0,
                         "giallo" => 1,
                         "grigio" => 2,
                         _ => 3,
                     }).ThenBy(s => s.Impostazioni.Cliente, StringComparer.CurrentCultureIgnoreCase))
            {
                // Null for unmonitored PCs, which makes the status text gray through LevelColor.
                var level = s.Impostazioni.Attivo ? s.Livello : null;
                var item = new ListViewItem([
                    s.Impostazioni.Attivo ? HealthUi.LevelText(s.Livello) : "Non controllato",
                    s.Impostazioni.Cliente,
                    s.Computer ?? "",
                    MainForm.FormatId(s.DeviceId),
                    online.Contains(s.DeviceId) ? "sì" : "no",
                    HealthUi.When(s.UltimoRapporto),
                    string.Join(" · ",
                        s.Problemi.Where(p => p.Livello != "verde").OrderBy(p => p.Livello == "rosso" ? 0 : 1).Select(p => p.Testo)),
                ])
                {
                    // Needed so each subitem keeps its own colour and font instead of the row
                    // style.
                    Tag = s,
                    UseItemStyleForSubItems = false,
                    Selected = s.DeviceId == selectedId,
                };
                // Sorting example: an active red PC comes before an active yellow one, then gray,
                // then green; every inactive PC comes after all active ones, and ties go by client
                // name ignoring case.
                item.SubItems[0].ForeColor = HealthUi.LevelColor(level);
                item.SubItems[0].Font = _bold ??= new Font(_list.Font, FontStyle.Bold);
                if (!s.Impostazioni.Attivo)
                {
                    foreach (ListViewItem.ListViewSubItem sub in item.SubItems)
                        sub.ForeColor = Color.Gray;
                }
                _list.Items.Add(item);
            }
            _list.EndUpdate();

            var bad = all.Count(s => s.Impostazioni.Attivo && s.Livello == "rosso");
            var warn = all.Count(s => s.Impostazioni.Attivo && s.Livello == "giallo");
            // The totals count only monitored PCs, while the empty-list message depends on all
            // PCs, unmonitored ones included.
            _status.Text = all.Count == 0
                ? "Nessun PC sotto controllo: usa \"Aggiungi PC...\" con l'ID del PC del cliente."
                : $"{all.Count(s => s.Impostazioni.Attivo)} PC sotto controllo · {bad} con problemi gravi · {warn} da controllare · " +
                  $"aggiornato alle {DateTime.Now:HH:mm}";

            // Le schede aperte ricevono lo stato appena letto.
            foreach (var detail in _details.Values)
            {
                // Open windows whose PC has left the list get no update and keep their last
                // status.
                var updated = all.FirstOrDefault(s => s.DeviceId == detail.DeviceId);
                if (updated is not null)
                    detail.UpdateStatus(updated);
            }
        }
        catch (Exception exception)
        {
            // Errors end up in the status label, so a failed timer reload never shows a dialog
            // every minute.
            _status.Text = "Non riesco a leggere i dati: " + exception.Message;
        }
        finally
        {
            // Reset in finally so one failed load does not block all later ones.
            _loading = false;
        }
    }

    private async Task EditAsync(HealthStatus? existing)
    {
        // A null existing opens the dialog for adding a new PC; otherwise it edits that PC.
        using var dialog = new PcSettingsDialog(existing);
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;
        try
        {
            await _api.SaveSettingsAsync(dialog.DeviceId, dialog.Settings);
            // After saving, the server is told the PC's settings changed, then the list is
            // reloaded.
            await _server.NotifyHealthChangedAsync(dialog.DeviceId);
            await LoadAsync();
            if (existing is null)
            {
                MessageBox.Show(this,
                    "PC aggiunto. Se è acceso e collegato, entro qualche minuto manda il primo rapporto " +
                    "(la prima volta può installare il driver dei sensori di temperatura).",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, "Impostazioni non salvate: " + exception.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void OpenSelected()
    {
        var s = Selected();
        if (s is null)
            return;
        // An entry may hold a window that is already disposed; in that case a new window replaces
        // it.
        if (_details.TryGetValue(s.DeviceId, out var open) && !open.IsDisposed)
        {
            open.Activate();
            return;
        }
        var detail = new PcDetailForm(_server, _api, s, _connect);
        _details[s.DeviceId] = detail;
        // The window removes itself from the map when closed, so the next open builds a new one.
        detail.FormClosed += (_, _) => _details.Remove(s.DeviceId);
        detail.Show(this);
    }
    // Comandi remoti firmati: si importa una volta la chiave (comandi.pem) cifrata per il proprio utente di Windows.
    public static bool EnsureCommandKey(IWin32Window owner)
    {
        // Once the key is imported, later calls return at once without asking anything.
        if (CommandKey.Available)
            return true;
        if (MessageBox.Show(owner,
            "Per mandare comandi ai PC serve la chiave dei comandi (file comandi.pem, nella cartella keys di Torvizo Helper, " +
            "nella copia su D:\\backup chiavi software\\Torvizo Helper\\chiave comandi o nella Cassaforte).\n\n" +
            "La importo adesso?",
            "Chiave dei comandi", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return false;
        using var dialog = new OpenFileDialog { Filter = "Chiave dei comandi (comandi.pem)|*.pem", Title = "Chiave dei comandi" };
        if (dialog.ShowDialog(owner) != DialogResult.OK)
            return false;
        // Confirm mode asks for the PIN twice; null means the user cancelled.
        var pin = PinDialog.Ask(owner, "PIN dei comandi",
            "Scegli un PIN di almeno 8 caratteri: lo chiederò al primo comando di ogni mezz'ora. " +
            "Se lo dimentichi basta reimportare la chiave.", confirm: true);
        if (pin is null)
            return false;
        // Import returns an error message, or null on success.
        var error = CommandKey.Import(dialog.FileName, pin);
        if (error is not null)
        {
            MessageBox.Show(owner, error, "Chiave dei comandi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        // Deleting the source file is optional; declining it, or a failed delete, still returns
        // true because the key is already imported.
        if (MessageBox.Show(owner,
            "Chiave importata (cifrata per il tuo utente di Windows e protetta dal PIN).\n\n" +
            "Cancello il file " + Path.GetFileName(dialog.FileName) + " da questa cartella? " +
            "Ne restano la copia nella Cassaforte e quella di sicurezza: tenerne in chiaro sullo stesso PC del server è un rischio.",
            "Chiave dei comandi", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
        {
            try
            {
                File.Delete(dialog.FileName);
            }
            catch (Exception exception)
            {
                MessageBox.Show(owner, "Non cancellato: " + exception.Message, "Chiave dei comandi");
            }
        }
        return true;
    }

    private async Task CommandToSelectedAsync()
    {
        // Only monitored PCs take commands; unmonitored ones in the selection are dropped without
        // a message.
        var selected = _list.SelectedItems.Cast<ListViewItem>().Select(i => (HealthStatus)i.Tag).Where(s => s.Impostazioni.Attivo).ToList();
        if (selected.Count == 0)
        {
            MessageBox.Show(this, "Seleziona uno o più PC sotto controllo (Ctrl+clic per sceglierne più di uno).", Text);
            return;
        }
        // The key is imported if needed and then unlocked; Unlock returns null when unlocking does
        // not succeed, and then nothing is sent.
        if (!EnsureCommandKey(this) || CommandKey.Unlock(this) is not { } key)
            return;
        // The unlocked key is disposed when this block ends, whether or not a command is sent.
        using (key)
        using (var picker = new CommandPicker(_api,
            selected.Count == 1 ? $"{selected[0].Impostazioni.Cliente} - {selected[0].Computer}" : $"{selected.Count} PC selezionati", []))
        {
            if (picker.ShowDialog(this) != DialogResult.OK || picker.Result is not { } spec)
                return;
            // Sends one command spec to every selected PC and returns the errors; an empty list
            // means all were sent.
            var errors = await spec.SendAsync(_api, _server, selected.Select(s => s.DeviceId), key);
            MessageBox.Show(this,
                errors.Count == 0
                    ? $"Comando mandato a {selected.Count} PC. Quelli accesi lo eseguono subito, gli altri appena si accendono. " +
                      "L'esito è nella scheda \"Gestione\" di ogni PC."
                    : "Alcuni comandi non sono partiti:\n" + string.Join("\n", errors),
                Text, MessageBoxButtons.OK, errors.Count == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }
    }

    private async Task UpdateAllAsync()
    {
        if (MessageBox.Show(this,
            "Tutti i PC dei clienti collegati adesso controllano subito se c'è una versione nuova di Torvizo Helper e la installano in silenzio " +
            "(mai durante un'assistenza). Procedo?",
            Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        // A negative count means the server could not be reached; zero means no PC was connected.
        var sent = await _server.RequestUpdateNowAsync();
        MessageBox.Show(this, sent >= 0 ? $"Richiesta mandata a {sent} PC collegati. Quelli spenti si aggiornano da soli entro 4 ore da quando si accendono." : "Server non raggiungibile.", Text);
    }

    private async Task TestAlertsAsync()
    {
        try
        {
            // The server's reply text is shown as it comes.
            var result = await _api.TestAlertAsync();
            MessageBox.Show(this, result, "Prova avvisi", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, "Prova non riuscita: " + exception.Message, "Prova avvisi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
