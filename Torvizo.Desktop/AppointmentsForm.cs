/*
 * Shows the technician's support requests, loaded through SupportApi, in a list. From there the
 * technician can connect to the customer's device through a callback supplied by the creator, fix
 * an appointment through ScheduleForm, or close and reopen a request. Each action ends by calling
 * LoadAsync, which rebuilds the list, reselects the same request by Id and recomputes which
 * buttons are enabled, and only then is the result message written to the status line. The request
 * states used are "nuova", "programmata" and "chiusa". ScheduleForm proposes a starting slot and
 * refuses times already past before the dialog returns OK.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Torvizo.Desktop;

/// <summary>
/// The technician's open requests. Opening one connects to that customer's computer; the
/// appointment is fixed here and the customer is told by email.
/// </summary>
public sealed class AppointmentsForm : Form
{
    private readonly SupportApi _api;
    /// <summary>
    /// Receives the remote device ID of the selected request. What connecting means is decided by
    /// whoever builds the form.
    /// </summary>
    private readonly Func<string, Task> _connect;
    private readonly ListView _list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, ShowItemToolTips = true, HeaderStyle = ColumnHeaderStyle.Nonclickable };
    private readonly Label _status = new Label { AutoSize = true, ForeColor = Color.DimGray, Margin = new Padding(8, 8, 0, 0) };
    private readonly Button _connectButton = new Button { Text = "Collegati", AutoSize = true, Enabled = false };
    private readonly Button _scheduleButton = new Button { Text = "Fissa appuntamento...", AutoSize = true, Enabled = false };
    private readonly Button _closeButton = new Button { Text = "Chiudi richiesta", AutoSize = true, Enabled = false };
    private readonly Button _reopenButton = new Button { Text = "Riapri", AutoSize = true, Enabled = false };

    public AppointmentsForm(SupportApi api, Func<string, Task> connect)
    {
        _api = api;
        _connect = connect;
        Text = "Richieste e appuntamenti - " + AppEdition.Name;
        Icon = AppIcon.Value;
        Font = new Font("Segoe UI", 10f);
        AutoScaleMode = AutoScaleMode.Dpi;
        Size = new Size(1100, 560);
        StartPosition = FormStartPosition.CenterParent;

        _list.Columns.Add("N.", 50);
        _list.Columns.Add("Ricevuta", 120);
        _list.Columns.Add("Cliente (dichiarato)", 190);
        _list.Columns.Add("ID", 100);
        _list.Columns.Add("Problema", 260);
        _list.Columns.Add("Priorità", 120);
        _list.Columns.Add("Stato", 170);

        var refresh = new Button { Text = "Aggiorna", AutoSize = true };
        var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(8), WrapContents = false };
        bar.Controls.AddRange(new Control[] { _connectButton, _scheduleButton, _closeButton, _reopenButton, refresh, _status });
        Controls.Add(_list);
        Controls.Add(bar);

        refresh.Click += async (_, _) => await LoadAsync();
        _list.SelectedIndexChanged += (_, _) => UpdateButtons();
        _list.DoubleClick += async (_, _) => await ConnectAsync();
        _connectButton.Click += async (_, _) => await ConnectAsync();
        _scheduleButton.Click += async (_, _) => await ScheduleAsync();
        _closeButton.Click += async (_, _) => await RunAsync(r => _api.CloseAsync(r.Id), "Richiesta chiusa.");
        _reopenButton.Click += async (_, _) => await RunAsync(r => _api.ReopenAsync(r.Id), "Richiesta riaperta.");
        // The first load waits until the form is visible, so the status line can show progress.
        Shown += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// Every item's Tag is set to its request in LoadAsync, so the cast holds for any selected
    /// item.
    /// </summary>
    private SupportApi.Request? Selected => _list.SelectedItems.Count > 0
        ? (SupportApi.Request)_list.SelectedItems[0].Tag! : null;

    private void UpdateButtons()
    {
        var r = Selected;
        // Connecting needs a device ID, which a request may not have yet. Scheduling and closing
        // apply only to open requests, and reopening only to closed ones.
        _connectButton.Enabled = r?.DeviceId != null;
        _scheduleButton.Enabled = r != null && r.Stato != "chiusa";
        _closeButton.Enabled = r != null && r.Stato != "chiusa";
        _reopenButton.Enabled = r != null && r.Stato == "chiusa";
    }

    public async Task LoadAsync()
    {
        _status.Text = "Caricamento...";
        try
        {
            // Captured before Items.Clear, which drops the selection, so the same request can be
            // selected again after the reload.
            long? selectedId = Selected?.Id;
            var requests = await _api.ListAsync();
            _list.BeginUpdate();
            _list.Items.Clear();
            foreach (var r in requests)
            {
                var item = new ListViewItem(new[]
                {
                    r.Id.ToString(), r.Creata.ToLocalTime().ToString("dd/MM HH:mm"), r.Nome,
                    r.DeviceId == null ? "(non ancora)" : MainForm.FormatId(r.DeviceId),
                    r.Messaggio ?? "", PriorityText(r.Priorita), Describe(r),
                })
                {
                    Tag = r,
                    ToolTipText = string.Join("\n", new[]
                    {
                        "Computer: " + (r.Computer ?? "-"), "Email: " + (r.Email ?? "-"),
                        r.Messaggio == null ? null : "Problema: " + r.Messaggio,
                        r.Preferenza == null ? null : "Quando preferisce: " + r.Preferenza,
                        r.NotaTecnico == null ? null : "Nota: " + r.NotaTecnico,
                    }.Where(t => t != null))
                };
                // Closed requests are shown grey, new ones red, and the rest in the form's default
                // color.
                item.ForeColor = r.Stato == "chiusa" ? Color.Gray
                    : r.Stato == "nuova" ? Color.FromArgb(185, 28, 28)
                    : ForeColor;
                _list.Items.Add(item);
                if (r.Id == selectedId) { item.Selected = true; }
            }
            _list.EndUpdate();
            var fresh = requests.Count(r => r.Stato == "nuova");
            _status.Text = fresh == 0 ? "Nessuna richiesta nuova."
                : $"{fresh} richieste nuove (in rosso).";
        }
        catch (SupportApiException ex) { _status.Text = ex.Message; }
        // Runs even after a failed load, so the buttons match whatever the list now holds.
        UpdateButtons();
    }

    /// <summary>
    /// An unrecognised priority shows as an empty cell.
    /// </summary>
    private static string PriorityText(string priority) => priority switch
    {
        "bloccante" => "● BLOCCANTE",
        "programmabile" => "Programmabile",
        "normale" => "Normale",
        _ => ""
    };

    /// <summary>
    /// Any other state, including "programmata" without an appointment time, shows as "Nuova".
    /// </summary>
    private static string Describe(SupportApi.Request r) => r.Stato switch
    {
        "programmata" when r.Appuntamento is { } at => $"Appuntamento {at.ToLocalTime():ddd dd/MM HH:mm}",
        "chiusa" => "Chiusa",
        _ => "Nuova"
    };

    private async Task ConnectAsync()
    {
        string? id = Selected?.DeviceId;
        if (id != null) { await _connect(id); }
    }

    private async Task ScheduleAsync()
    {
        var r = Selected;
        if (r == null) { return; }
        using var form = new ScheduleForm(r);
        // If the dialog is cancelled, nothing is sent to the server.
        if (form.ShowDialog(this) != DialogResult.OK) { return; }
        try
        {
            var result = await _api.ScheduleAsync(r.Id, form.When, form.Note);
            await LoadAsync();
            // A missing result or a missing flag is read as "no email sent". The message is set
            // after the reload, because LoadAsync overwrites the status line.
            _status.Text = result?.EmailCliente == true
                ? "Appuntamento fissato: il cliente ha ricevuto l'email di conferma."
                : "Appuntamento fissato (il cliente non ha lasciato l'email: avvisalo tu).";
        }
        catch (SupportApiException ex)
        {
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private async Task RunAsync(Func<SupportApi.Request, Task> action, string done)
    {
        var r = Selected;
        if (r == null) { return; }
        try
        {
            await action(r);
            await LoadAsync();
            // Set after LoadAsync, because the reload overwrites the status line.
            _status.Text = done;
        }
        catch (SupportApiException ex)
        {
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}

/// <summary>When to see the customer.</summary>
public sealed class ScheduleForm : SimpleDialog
{
    /// <summary>
    /// Combines the day from one picker with the time from the other and removes the seconds, e.g.
    /// 12/03 with 14:30:45 gives 12/03 14:30:00.
    /// </summary>
    public DateTimeOffset When => new DateTimeOffset(_date.Value.Date + _time.Value.TimeOfDay
        - TimeSpan.FromSeconds(_time.Value.Second));
    private readonly DateTimePicker _date;
    private readonly DateTimePicker _time;
    private readonly TextBox _note;

    public string? Note => string.IsNullOrWhiteSpace(_note.Text) ? null : _note.Text.Trim();

    public ScheduleForm(SupportApi.Request request) : base("Fissa appuntamento")
    {
        _date = new DateTimePicker { Format = DateTimePickerFormat.Long, Width = 260 };
        _time = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "HH:mm", ShowUpDown = true, Width = 100 };
        _note = new TextBox { Width = 380, MaxLength = 300, PlaceholderText = "es. tieni a portata di mano la password di Protesia" };

        // The appointment already fixed, or the next free slot, to start from.
        var start = request.Appuntamento?.LocalDateTime ?? DefaultSlot();
        _date.MinDate = DateTime.Today;
        // A proposed date earlier than today is raised to today, because a picker value below
        // MinDate cannot be set.
        _date.Value = start.Date < DateTime.Today ? DateTime.Today : start.Date;
        // Only the time of day is read from this picker (see When), so today's date is just a
        // carrier.
        _time.Value = DateTime.Today + start.TimeOfDay;

        AddText($"Cliente: {request.Nome}", bold: true);
        if (request.Preferenza is { } preferred) { AddText($"Preferisce: {preferred}"); }
        AddText(request.Email == null
            ? "Il cliente non ha lasciato l'email: dovrai avvisarlo tu."
            : "Il cliente riceverà la conferma all'indirizzo " + request.Email + ".");

        AddText("Giorno e ora", bold: true);
        var when = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 10) };
        when.Controls.AddRange(new Control[] { _date, _time });
        Add(when);

        AddText("Nota per il cliente (facoltativa)", bold: true);
        Add(_note).Text = request.NotaTecnico ?? "";

        var ok = new Button { Text = "Fissa e avvisa il cliente" };
        // Only Cancel closes the dialog by itself. OK has no DialogResult, so its click handler
        // can refuse a time in the past and keep the dialog open.
        var cancel = new Button { Text = "Annulla", DialogResult = DialogResult.Cancel };
        AddButtons(ok, cancel);
        AcceptButton = ok;
        CancelButton = cancel;

        // An appointment cannot lie in the past: a careless date would notify the customer
        // of a minute that has come and gone.
        ok.Click += (_, _) =>
        {
            // Allows five minutes of slack. At 10:03 the cut-off is 9:58, so 10:00 is accepted and
            // 9:55 is refused.
            if (When < DateTimeOffset.Now.AddMinutes(-5))
            {
                MessageBox.Show(this, "L'orario è già passato.", Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            DialogResult = DialogResult.OK;
            Close();
        };
    }

    /// <summary>The next working-looking slot: the next half hour, between 9:00 and 18:00.</summary>
    private static DateTime DefaultSlot()
    {
        // The slot is at least an hour ahead. At 10:10 it is 11:30, at 10:40 it is 12:00, at 6:50
        // it moves up to 9:00 the same day, and at 17:20 it moves to 9:00 the next day.
        var t = DateTime.Now.AddHours(1);
        var slot = new DateTime(t.Year, t.Month, t.Day, t.Hour, t.Minute < 30 ? 30 : 0, 0);
        slot = slot.AddHours(t.Minute >= 30 ? 1 : 0);
        if (slot.Hour < 9) { slot = slot.Date.AddHours(9); }
        if (slot.Hour >= 18) { slot = slot.Date.AddDays(1).AddHours(9); }
        return slot;
    }
}
