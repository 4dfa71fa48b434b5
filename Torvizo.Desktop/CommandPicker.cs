/*
 * Builds a modal dialog where the user picks one remote maintenance command from a column of radio
 * buttons, fills in its options and gets back a CommandSpec. Each Add call pairs a radio button,
 * tagged with its command kind, with an options panel that is enabled only while that radio is
 * checked. The constructor checks the first choice, so Kind always finds one. On confirmation
 * ConfirmAsync turns the chosen kind and option controls into string arguments and runs
 * CommandKinds.Validate. For a local installer it uploads the file through HealthApi, then stores
 * Result and closes with OK.
 */
using Torvizo.Shared;

namespace Torvizo.Desktop;

/// <summary>
/// Il comando da mandare in manutenzione: si sceglie dal menu e, dove serve
/// (programma, file, orario), si precisa sul posto. Restituisce il
/// <see cref="CommandSpec"/> scelto.
/// </summary>
internal sealed class CommandPicker : Form
{
    /// <summary>
    /// Used only by ConfirmAsync, to upload the chosen installer.
    /// </summary>
    private readonly HealthApi _api;
    /// <summary>
    /// Full path of the chosen installer. It stays null until PickFile accepts a file of at most 95
    /// MB, and ConfirmAsync refuses InstallFile while it is null.
    /// </summary>
    private string? _pickedFile;
    /// <summary>
    /// Analysis settings sent with the Analysis kind. It starts with the Desktop and Documents
    /// folders and both boolean options true, and is replaced only when AnalysisRequestForm returns
    /// OK with a non-null request.
    /// </summary>
    private AnalysisRequest? _analysis;
    private readonly Label _analysisLabel;
    /// <summary>
    /// One entry per Add call, in the order the radios appear; index 0 is the helper update choice
    /// that the constructor checks.
    /// </summary>
    private readonly List<(RadioButton Radio, Panel Options)> _choices = new();
    private readonly TextBox _wingetId = new() { Width = 260, PlaceholderText = "es. Google.Chrome" };
    private readonly TextBox _file = new() { Width = 300, ReadOnly = true };
    private readonly TextBox _fileArgs = new() { Width = 300, PlaceholderText = "es. /S oppure /quiet /norestart" };
    /// <summary>
    /// DropDown style lets the user type a program name that is not in the list, which works
    /// because ConfirmAsync reads Text rather than the selected item.
    /// </summary>
    private readonly ComboBox _uninstall = new() { Width = 320, DropDownStyle = ComboBoxStyle.DropDown };
    /// <summary>
    /// The item order matters: When maps it with hasNever true, so 0 means never, 1 now, 2 at the
    /// time in _wuAt and 3 when the PC is idle.
    /// </summary>
    private readonly ComboBox _wuRestart = Combo("Non riavviare", "Riavvia subito (5 minuti di avviso)", "Riavvia alle...", "Riavvia quando il PC non è usato");
    /// <summary>
    /// When maps this list with hasNever false: 0 means now, 1 means at the time in _restartAt and
    /// 2 means when the PC is idle.
    /// </summary>
    private readonly ComboBox _restart = Combo("Subito (5 minuti di avviso)", "Alle...", "Quando il PC non è usato");
    private readonly DateTimePicker _wuAt = Clock();
    private readonly DateTimePicker _restartAt = Clock();
    /// <summary>
    /// ConfirmAsync sends "completa" only for index 1 and "rapida" otherwise.
    /// </summary>
    private readonly ComboBox _scan = Combo("Rapida", "Completa (anche ore)");
    /// <summary>
    /// A height of 0 in MaximumSize leaves the height free, so long messages wrap at 560 pixels
    /// instead of widening the dialog.
    /// </summary>
    private readonly Label _status = new() { AutoSize = true, ForeColor = Color.DimGray, MaximumSize = new Size(560, 0) };

    /// <summary>
    /// Null until ConfirmAsync succeeds. It is set just before DialogResult becomes OK, so callers
    /// should read it only after an OK result.
    /// </summary>
    public CommandSpec? Result { get; private set; }

    /// <summary>
    /// Builds a non-editable list with the first item preselected, so SelectedIndex is never -1
    /// when ConfirmAsync reads it.
    /// </summary>
    private static ComboBox Combo(params string[] items)
    {
        var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 };
        box.Items.AddRange(items);
        box.SelectedIndex = 0;
        return box;
    }

    /// <summary>
    /// Time-only picker with up/down arrows, starting at today 20:00; When sends only its hours and
    /// minutes.
    /// </summary>
    private static DateTimePicker Clock() => new()
    {
        Format = DateTimePickerFormat.Custom,
        CustomFormat = "HH:mm",
        ShowUpDown = true,
        Width = 80,
        Value = DateTime.Today.AddHours(20),
    };

    /// <summary>
    /// target appears only in the title. programs fills the uninstall list and may be null, which
    /// gives an empty list.
    /// </summary>
    public CommandPicker(HealthApi api, string target, IEnumerable<string> programs)
    {
        _api = api;
        Text = "Comando da remoto - " + target;
        Icon = AppIcon.Value;
        Font = new Font("Segoe UI", 10f);
        AutoScaleMode = AutoScaleMode.Font;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        var layout = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Padding = new Padding(14) };

        layout.Controls.Add(new Label
        {
            AutoSize = true,
            MaximumSize = new Size(560, 0),
            ForeColor = Color.DimGray,
            Text = "Il PC esegue il comando da solo, come amministratore e senza finestre. "
                 + "Se è spento, appena si accende (il comando vale 7 giorni).",
        });

        Add(layout, "Aggiorna Torvizo Helper", CommandKinds.UpdateHelper);

        foreach (var program in programs ?? [])
            _uninstall.Items.Add(program);

        var search = new Button { Text = "Cerca nel catalogo...", AutoSize = true };
        search.Click += async (_, _) => await SearchAsync();
        Add(layout, "Installa un programma dal catalogo (winget)", CommandKinds.WingetInstall,
            Row(new Label { Text = "ID:", AutoSize = true, Margin = new Padding(0, 6, 4, 0) }, _wingetId, search));

        var pick = new Button { Text = "Scegli il file...", AutoSize = true };
        pick.Click += (_, _) => PickFile();
        Add(layout, "Installa un mio programma (.exe o .msi, max 95 MB)", CommandKinds.InstallFile,
            Column(Row(_file, pick),
                   Row(new Label { Text = "Opzioni silenziose:", AutoSize = true, Margin = new Padding(0, 6, 4, 0) }, _fileArgs),
                   new Label
                   {
                       AutoSize = true,
                       ForeColor = Color.DimGray,
                       MaximumSize = new Size(520, 0),
                       Text = "Per i .msi basta vuoto (/qn /norestart li aggiungo io). "
                            + "Per gli .exe servono le opzioni del produttore (spesso /S, /silent, /quiet).",
                   }));

        Add(layout, "Aggiorna tutti i programmi (winget)", CommandKinds.WingetUpgrade);
        Add(layout, "Elenco dei programmi con aggiornamenti (non cambia niente)", CommandKinds.WingetList);
        Add(layout, "Disinstalla un programma", CommandKinds.Uninstall, Row(_uninstall));
        Add(layout, "Windows Update (installa gli aggiornamenti)", CommandKinds.WindowsUpdate, Row(_wuRestart, _wuAt));
        Add(layout, "Riavvia il PC", CommandKinds.Restart, Row(_restart, _restartAt));
        Add(layout, "Scansione antivirus (Defender)", CommandKinds.AntivirusScan, Row(_scan));
        Add(layout, "Pulizia dei file temporanei", CommandKinds.Cleanup);

        // This default is sent if the user never opens the analysis chooser.
        _analysis = new AnalysisRequest(new List<string> { "%DESKTOP%", "%DOCUMENTI%" }, true, true);
        var chooseFolders = new Button { Text = "Cosa analizzare...", AutoSize = true };
        chooseFolders.Click += (_, _) =>
        {
            using var form = new AnalysisRequestForm();
            if (form.ShowDialog(this) == DialogResult.OK && form.Request is not null)
            {
                _analysis = form.Request;
                // The label reuses the CommandKinds.Describe text for the Analysis kind with the
                // new arguments, then adds the folder count when there is at least one; three
                // folders add " (3 cartelle)".
                _analysisLabel.Text = CommandKinds.Describe(new RemoteCommand(
                    "", "", CommandKinds.Analysis, form.Request.ToArgs(), default, default, null))
                    + (form.Request.Cartelle.Count > 0 ? $" ({form.Request.Cartelle.Count} cartelle)" : "");
            }
        };
        // Assigned after the click handler above is created but before it can run, because the
        // handler fires only once the dialog is shown.
        _analysisLabel = new Label { AutoSize = true, Text = "Analisi di PC, rete, cartelle (Desktop e Documenti)", Margin = new Padding(6, 6, 0, 0) };
        Add(layout, "Analisi del PC, della rete e delle cartelle (risultato cifrato, lo apri con il PIN)", CommandKinds.Analysis,
            Row(chooseFolders, _analysisLabel));

        var ok = new Button { Text = "Manda il comando", AutoSize = true };
        var cancel = new Button { Text = "Annulla", AutoSize = true, DialogResult = DialogResult.Cancel };
        // ok has no DialogResult, so the dialog stays open on validation or upload errors;
        // ConfirmAsync closes it itself.
        ok.Click += async (_, _) => await ConfirmAsync(ok);
        CancelButton = cancel;
        layout.Controls.Add(Row(ok, cancel));
        layout.Controls.Add(_status);
        Controls.Add(layout);

        // Each time picker is visible only for the item meaning "at a time", which When maps to
        // case 1 after its shift.
        _wuRestart.SelectedIndexChanged += (_, _) => _wuAt.Visible = _wuRestart.SelectedIndex == 2;
        _restart.SelectedIndexChanged += (_, _) => _restartAt.Visible = _restart.SelectedIndex == 1;
        _wuAt.Visible = false;
        _restartAt.Visible = false;
        // Checking the first radio enables its panel and ensures Kind finds a checked radio. All
        // radios share the layout panel, so checking one unchecks the others.
        _choices[0].Radio.Checked = true;
    }

    private static FlowLayoutPanel Row(params Control[] controls)
    {
        var panel = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        panel.Controls.AddRange(controls);
        return panel;
    }

    private static FlowLayoutPanel Column(params Control[] controls)
    {
        var panel = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0) };
        panel.Controls.AddRange(controls);
        return panel;
    }

    /// <summary>
    /// The radio's Tag carries the command kind that Kind reads back. The panel starts disabled and
    /// follows the radio's Checked state, so only the selected command's controls are editable.
    /// Choices without options add no panel to the layout.
    /// </summary>
    private void Add(FlowLayoutPanel layout, string text, string kind, Control? options = null)
    {
        var radio = new RadioButton { Text = text, AutoSize = true, Tag = kind, Margin = new Padding(0, 6, 0, 0) };
        var panel = new Panel { AutoSize = true, Padding = new Padding(22, 0, 0, 0), Margin = new Padding(0), Enabled = false };
        if (options is not null)
            panel.Controls.Add(options);
        radio.CheckedChanged += (_, _) => panel.Enabled = radio.Checked;
        layout.Controls.Add(radio);
        if (options is not null)
            layout.Controls.Add(panel);
        _choices.Add((radio, panel));
    }

    /// <summary>
    /// First throws if no radio is checked; the constructor prevents this by checking the first
    /// one.
    /// </summary>
    private string Kind => _choices.First(c => c.Radio.Checked).Radio.Tag!.ToString()!;

    private async Task SearchAsync()
    {
        var term = _wingetId.Text.Trim();
        // Terms shorter than two characters after trimming are refused before winget is called.
        if (term.Length < 2)
        {
            _status.Text = "Scrivi almeno due lettere del nome del programma, poi \"Cerca\".";
            return;
        }
        _status.Text = "Ricerca nel catalogo...";
        try
        {
            var results = await WingetSearch.SearchAsync(term);
            if (results.Count == 0)
            {
                _status.Text = "Niente trovato nel catalogo con questo nome.";
                return;
            }
            // Il catalogo può restituire centinaia di pacchetti: si mostrano i primi
            // cento e si sceglie con un doppio clic.
            var list = HealthUi.Details(("Nome", 300), ("ID", 220), ("Versione", 90));
            foreach (var package in results.Take(100))
                list.Items.Add(new ListViewItem(new[] { package.Name, package.Id, package.Version }) { Tag = package.Id });
            using var pick = new Form { Text = "Scegli il programma", Icon = AppIcon.Value, Font = Font, ClientSize = new Size(640, 360), StartPosition = FormStartPosition.CenterParent };
            // A double click closes the picker with OK only when a row is selected, so
            // SelectedItems[0] below always has a row. Closing the window any other way leaves the
            // ID unchanged.
            list.DoubleClick += (_, _) => { if (list.SelectedItems.Count > 0) pick.DialogResult = DialogResult.OK; };
            pick.Controls.Add(list);
            _status.Text = "Doppio clic sul programma da installare.";
            if (pick.ShowDialog(this) == DialogResult.OK)
            {
                _wingetId.Text = (string)list.SelectedItems[0].Tag!;
                _status.Text = "";
            }
        }
        catch (Exception ex)
        {
            // Any search failure, including winget being absent, is reported in the status line
            // instead of propagating out of the click handler.
            _status.Text = "Ricerca non riuscita (winget c'è su questo PC?): " + ex.Message;
        }
    }

    private void PickFile()
    {
        using var dialog = new OpenFileDialog { Filter = "Installatori (*.exe;*.msi)|*.exe;*.msi", Title = "Installatore da mandare" };
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;
        var info = new FileInfo(dialog.FileName);
        // The limit is 95 × 1024 × 1024 = 99,614,720 bytes. A larger file is refused and leaves
        // any previously chosen file in place.
        if (info.Length > 95L * 1024 * 1024)
        {
            _status.Text = "Il file supera 95 MB: per i programmi grandi usa il catalogo winget.";
            return;
        }
        _pickedFile = dialog.FileName;
        _file.Text = info.Name;
    }

    /// <summary>
    /// Shifts the index down by one when the list starts with a "never" item, so both restart lists
    /// share the same cases. For example, Windows Update index 2 becomes 1 and gives "ore:20:00"
    /// with the default clock, and Restart index 2 gives "inattivo".
    /// </summary>
    private static string When(int index, DateTimePicker at, bool hasNever)
    {
        int adjusted = hasNever ? index - 1 : index;
        return adjusted switch
        {
            -1 => "mai",
            0 => "subito",
            1 => "ore:" + at.Value.ToString("HH:mm"),
            _ => "inattivo",
        };
    }

    /// <summary>
    /// Builds the argument dictionary for the checked kind, validates it, uploads the installer if
    /// needed, and only then sets Result and closes. Kinds without options send an empty
    /// dictionary.
    /// </summary>
    private async Task ConfirmAsync(Button ok)
    {
        var kind = Kind;
        var args = new Dictionary<string, string>();
        switch (kind)
        {
            case CommandKinds.WingetInstall:
                args["id"] = _wingetId.Text.Trim();
                break;
            case CommandKinds.WingetUpgrade:
                args["id"] = "tutti";
                break;
            case CommandKinds.Uninstall:
                args["nome"] = _uninstall.Text.Trim();
                break;
            case CommandKinds.WindowsUpdate:
                args["riavvio"] = When(_wuRestart.SelectedIndex, _wuAt, true);
                break;
            case CommandKinds.Restart:
                args["quando"] = When(_restart.SelectedIndex, _restartAt, false);
                break;
            case CommandKinds.AntivirusScan:
                args["tipo"] = _scan.SelectedIndex == 1 ? "completa" : "rapida";
                break;
            case CommandKinds.Analysis:
                // Copies the current analysis arguments. _analysis is set in the constructor and
                // is only ever replaced with a non-null request.
                foreach (var pair in _analysis!.ToArgs())
                    args[pair.Key] = pair.Value;
                break;
            case CommandKinds.InstallFile:
                if (_pickedFile is null)
                {
                    _status.Text = "Scegli prima il file da installare.";
                    return;
                }
                var fileName = Path.GetFileName(_pickedFile);
                // Keeps ASCII letters and digits plus space . _ ( ) + - and turns everything else
                // into '_'. Since && binds before ||, non-ASCII letters are replaced too: "Setup
                // è.exe" becomes "Setup _.exe".
                args["nome"] = new string(fileName
                    .Select(ch => char.IsLetterOrDigit(ch) && ch < 128 || " ._()+-".Contains(ch) ? ch : '_')
                    .ToArray());
                // The size is read from the file again at send time, not taken from PickFile.
                args["dimensione"] = new FileInfo(_pickedFile).Length.ToString();
                args["argomenti"] = _fileArgs.Text.Trim();
                // Overwritten with the hash returned by UploadPackageAsync once validation passes.
                args["sha256"] = new string('0', 64);
                break;
        }
        // Validation runs before any upload, so invalid data never starts a transfer; the message
        // is shown and the dialog stays open for corrections.
        var problem = CommandKinds.Validate(new RemoteCommand("0".PadRight(32, '0'), "000000000", kind, args, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(1), null));
        if (problem is not null)
        {
            _status.Text = "Controlla i dati: " + problem + ".";
            return;
        }
        if (kind == CommandKinds.InstallFile)
        {
            // Disabling the button stops a second click from starting another upload during the
            // await. It is re-enabled only on failure, because success closes the dialog.
            ok.Enabled = false;
            try
            {
                // A Progress created on the UI thread posts each status text back to that thread.
                var progress = new Progress<string>(t => _status.Text = t);
                args["sha256"] = await _api.UploadPackageAsync(_pickedFile!, progress);
            }
            catch (Exception ex)
            {
                _status.Text = "Caricamento non riuscito: " + ex.Message;
                ok.Enabled = true;
                return;
            }
        }
        // Setting DialogResult closes the modal dialog, so Result is assigned first.
        Result = new CommandSpec(kind, args);
        DialogResult = DialogResult.OK;
    }
}
