/*
 * Shows one PC's command history as a list, with the selected command's output below it, and
 * offers buttons to send a new command, cancel the selected one, ask the Helper to update now, or
 * open a finished analysis. Each list row keeps its CommandEntry in Tag, and the selection, cancel
 * and analysis handlers read it back from there. The list is rebuilt by LoadAsync on a 15-second
 * timer while the panel is visible, and again after each send or cancel.
 */
using System.Security.Cryptography;
using Torvizo.Shared;

namespace Torvizo.Desktop;

/// <summary>Pannello "Comandi" della scheda di un PC: i comandi inviati in passato e il loro esito, e quelli da mandare ora.</summary>
internal sealed class CommandLogPanel : Panel
{
    private readonly HealthApi _api;
    private readonly ServerConnection _server;
    private readonly string _deviceId;
    /// <summary>
    /// Called each time the picker opens, so it receives the program list as it is at that moment
    /// rather than when the panel was built.
    /// </summary>
    private readonly Func<IEnumerable<string>> _programs;
    private readonly ListView _log;
    private readonly TextBox _output;
    private readonly Label _status;
    private readonly System.Windows.Forms.Timer _timer;

    public CommandLogPanel(HealthApi api, ServerConnection server, string deviceId, string target, Func<IEnumerable<string>> programs)
    {
        _api = api; _server = server; _deviceId = deviceId; _programs = programs;
        Dock = DockStyle.Fill;

        _log = HealthUi.Details(("Mandato", 120), ("Comando", 330), ("Stato", 90), ("Finito", 120), ("Codice", 70));
        _output = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill, Font = new Font("Consolas", 9f), WordWrap = false };
        _status = new Label { AutoSize = true, ForeColor = Color.DimGray, Margin = new Padding(10, 7, 0, 0) };

        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        var btnNew = new Button { Text = "Nuovo comando...", AutoSize = true };
        btnNew.Click += async (_, _) => await NewCommandAsync(target);
        var btnUpdate = new Button { Text = "Aggiorna Helper ora", AutoSize = true };
        btnUpdate.Click += async (_, _) =>
        {
            // The text below reads a positive count as the request being delivered, zero as the PC
            // being offline, and a negative value as the server being unreachable.
            var reached = await _server.RequestUpdateNowAsync([_deviceId]);
            _status.Text = reached > 0 ? "Richiesta mandata: se c'è una versione nuova il PC la installa entro qualche minuto."
                         : reached == 0 ? "Il PC non è online adesso: si aggiorna comunque da solo entro 4 ore da quando si accende."
                         : "Server non raggiungibile.";
        };
        var btnCancel = new Button { Text = "Annulla comando in attesa", AutoSize = true };
        btnCancel.Click += async (_, _) => await CancelSelectedAsync();
        var btnReload = new Button { Text = "Aggiorna elenco", AutoSize = true };
        btnReload.Click += async (_, _) => await LoadAsync();
        var btnAnalysis = new Button { Text = "Apri analisi", AutoSize = true };
        btnAnalysis.Click += async (_, _) => await OpenAnalysisAsync();
        bar.Controls.AddRange(new Control[] { btnNew, btnUpdate, btnCancel, btnReload, btnAnalysis, _status });

        var split = new SplitContainer { Orientation = Orientation.Horizontal, Dock = DockStyle.Fill };
        split.Panel1.Controls.Add(_log);      // in cima l'elenco dei comandi
        split.Panel2.Controls.Add(_output);   // in basso il risultato di quello selezionato
        // (si imposta dopo che la finestra ha la misura vera — prima la cornice non ha taglie)
        split.HandleCreated += (_, _) => split.SplitterDistance = Math.Max(60, split.Height / 2);

        // The Fill split goes in before the Top bar so the bar claims its strip first and the
        // split takes only the remaining space.
        Controls.Add(split);
        Controls.Add(bar);

        _log.SelectedIndexChanged += (_, _) =>
        {
            // A command with no result yet shows a placeholder, and bare "\n" breaks become
            // Environment.NewLine so the multiline TextBox shows them as line breaks.
            if (_log.SelectedItems.Count > 0 && _log.SelectedItems[0].Tag is CommandEntry e)
                _output.Text = (e.Esito?.Output ?? "(nessun risultato ancora)").Replace("\n", Environment.NewLine);
        };

        _timer = new System.Windows.Forms.Timer { Interval = 15000 };
        // Hidden panels skip the request, and the timer is disposed together with the panel.
        _timer.Tick += async (_, _) => { if (Visible) await LoadAsync(); };
        _timer.Start();
        Disposed += (_, _) => _timer.Dispose();
    }

    private async Task OpenAnalysisAsync()
    {
        if (_log.SelectedItems.Count == 0 || _log.SelectedItems[0].Tag is not CommandEntry entry
            || entry.Comando is not { Kind: CommandKinds.Analysis })
        { _status.Text = "Seleziona nell'elenco un comando \"Analisi\" finito."; return; }
        if (entry.Esito?.Stato != "riuscito") { _status.Text = "Questa analisi non è (ancora) riuscita."; return; }

        Directory.CreateDirectory(AnalysisKey.Folder);
        // The name is built from the device id, the local creation time to the minute, and the
        // start of the command id; an existing file with that name is opened without downloading
        // it again.
        var file = Path.Combine(AnalysisKey.Folder, $"analisi_{_deviceId}_{entry.Comando.CreatedAt.ToLocalTime():yyyy-MM-dd_HH-mm}_{entry.Comando.Id[..6]}.analisi");
        if (!File.Exists(file))
        {
            _status.Text = "Scarico l'analisi cifrata...";
            // The download is written to a .tmp file and renamed only once it is complete, so a
            // broken download never leaves a file that the existence check would take as already
            // downloaded.
            try { await _api.DownloadAnalysisAsync(_deviceId, entry.Comando.Id, file + ".tmp"); File.Move(file + ".tmp", file, overwrite: true); }
            catch (Exception ex) { try { File.Delete(file + ".tmp"); } catch { } _status.Text = "Analisi non scaricata: " + ex.Message; return; }
        }
        _status.Text = "";
        AnalysisViewerForm.OpenFile(FindForm(), file);
    }

    public async Task LoadAsync()
    {
        try
        {
            var entries = await _api.GetCommandLogAsync(_deviceId, false);
            // The selected command id is saved before the rows are cleared, so the same command is
            // selected again once the list is rebuilt.
            var selectedId = _log.SelectedItems.Count > 0 ? (_log.SelectedItems[0].Tag as CommandEntry)?.Comando.Id : null;
            _log.BeginUpdate();
            _log.Items.Clear();
            foreach (var e in entries)
            {
                // A command with no result yet counts as "in attesa" and keeps a white row.
                var stato = e.Esito?.Stato ?? "in attesa";
                var item = new ListViewItem(new[]
                {
                    e.Comando.CreatedAt.ToLocalTime().ToString("dd/MM HH:mm"),
                    CommandKinds.Describe(e.Comando),
                    stato,
                    e.Esito?.Fine?.ToLocalTime().ToString("dd/MM HH:mm") ?? "",
                    e.Esito?.Codice?.ToString() ?? "",
                })
                { Tag = e, Selected = e.Comando.Id == selectedId };
                // Success is green; failed, rejected and interrupted are red; "in corso" is
                // yellow; any other state is white.
                item.BackColor = stato switch
                {
                    "riuscito" => HealthUi.LevelBack("verde"),
                    "fallito" or "rifiutato" or "interrotto" => HealthUi.LevelBack("rosso"),
                    "in corso" => HealthUi.LevelBack("giallo"),
                    _ => Color.White,
                };
                _log.Items.Add(item);
            }
            _log.EndUpdate();
        }
        catch (Exception ex) { _status.Text = "Registro non letto: " + ex.Message; }
    }

    private async Task NewCommandAsync(string target)
    {
        // The command key must be set up and then unlocked; a null key means unlocking did not go
        // through, and the using disposes the key after sending.
        if (!HealthForm.EnsureCommandKey(FindForm())) return;
        using var key = CommandKey.Unlock(FindForm());
        if (key == null) return;
        using var picker = new CommandPicker(_api, target, _programs());
        if (picker.ShowDialog(FindForm()) != DialogResult.OK || picker.Result == null) return;
        // An empty problem list means the command was sent; otherwise each problem is joined into
        // the status text.
        var problems = await picker.Result.SendAsync(_api, _server, [_deviceId], key);
        _status.Text = problems.Count == 0 ? "Comando mandato." : "Non mandato: " + string.Join("; ", problems);
        await LoadAsync();
    }

    private async Task CancelSelectedAsync()
    {
        // With no row selected, nothing happens and nothing is reported.
        if (_log.SelectedItems.Count == 0 || _log.SelectedItems[0].Tag is not CommandEntry e) return;
        try { await _api.CancelCommandAsync(_deviceId, e.Comando.Id); _status.Text = "Comando annullato."; }
        catch (Exception ex) { _status.Text = ex.Message; }
        // The list is reloaded even if cancelling failed, so it shows the state the server now
        // reports.
        await LoadAsync();
    }
}
