/*
 * Modal dialog that gathers the folders to analyse and whether to include the network and PC
 * checks, then builds a Shared.AnalysisRequest. Checked user folders travel as unresolved tokens
 * such as "%DESKTOP%", merged with the typed extra paths. The request is validated before the
 * dialog closes with OK. The caller should read Request only after that, since Cancel or closing
 * the window leaves it null.
 */
namespace Torvizo.Desktop;

/// <summary>
/// Scelta dell'analisi prima di mandarla al helper: cartelle da analizzare (già spuntate Desktop e
/// Documenti, si può aggiungerne altre in chiaro o come percorso di rete), e se analizzare anche la
/// rete e il PC in sé (hardware, Windows, programmi, posta, cloud). Chiudendo la finestra senza
/// partire la richiesta resta null.
/// </summary>
internal sealed class AnalysisRequestForm : Form
{
    // Cartella da analizzare (letta nel contesto dell'utente sul PC) -> etichetta sulla spunta.
    private static readonly (string Folder, string Label)[] UserFolderLabels =
    {
        ("%DESKTOP%",   "Desktop"),
        ("%DOCUMENTI%", "Documenti"),
        ("%IMMAGINI%",  "Immagini"),
        ("%DOWNLOAD%",  "Download"),
    };

    private readonly CheckedListBox _userFolders;
    private readonly TextBox _otherFolders;
    private readonly CheckBox _network, _pc;

    /// <summary>La richiesta confermata (null se l'utente ha annullato).</summary>
    public Shared.AnalysisRequest? Request { get; private set; }

    public AnalysisRequestForm()
    {
        Text = "Analisi del PC, della rete e delle cartelle";
        Icon = AppIcon.Value;
        Font = new Font("Segoe UI", 10F);
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        _userFolders = new CheckedListBox { CheckOnClick = true, Height = 90, Width = 420 };
        // Items are added in the same order as UserFolderLabels, so list index i matches array
        // index i; the click handler's Where((_, i) => GetItemChecked(i)) depends on this
        // alignment.
        foreach (var (_, label) in UserFolderLabels)
            _userFolders.Items.Add(label, label is "Desktop" or "Documenti"); // spuntate di default

        _otherFolders = new TextBox
        {
            Multiline = true, AcceptsReturn = true, Height = 90, Width = 420, ScrollBars = ScrollBars.Vertical,
        };

        _network = new CheckBox { Text = "Analizza la rete (dispositivi, stampanti, NAS, Wi-Fi)", AutoSize = true, Checked = true };
        _pc      = new CheckBox { Text = "Analizza questo PC (hardware, Windows, programmi, posta, cloud)", AutoSize = true, Checked = true };

        var body = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false,
            Padding = new Padding(14),
        };
        body.Controls.Add(new Label
        {
            Text = "Solo lettura: nomi, dimensioni, date e misure dei file (pixel delle foto, " +
                   "numero di diapositive), mai il testo dei documenti. Gira come l'utente " +
                   "collegato, senza finestre: il cliente non vede niente. Il risultato è cifrato " +
                   "sul suo PC e lo apri solo tu con il PIN.",
            AutoSize = true, MaximumSize = new Size(440, 0), ForeColor = Color.DimGray,
        });
        body.Controls.Add(new Label { Text = "Cartelle dell'utente collegato:", AutoSize = true, Margin = new Padding(0, 10, 0, 2) });
        body.Controls.Add(_userFolders);
        body.Controls.Add(new Label { Text = "Altre cartelle (una per riga, es. D:\\Presentazioni o \\\\NAS\\Studio):", AutoSize = true, Margin = new Padding(0, 10, 0, 2) });
        body.Controls.Add(_otherFolders);
        body.Controls.Add(_network);
        body.Controls.Add(_pc);

        var go = new Button { Text = "Avvia analisi", AutoSize = true };
        // Only Cancel carries a DialogResult; "go" has none, so clicking it keeps the dialog open
        // unless its handler explicitly sets OK after validation.
        var cancel = new Button { Text = "Annulla", AutoSize = true, DialogResult = DialogResult.Cancel };
        var buttons = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, 12, 0, 0) };
        buttons.Controls.AddRange(new Control[] { go, cancel });
        body.Controls.Add(buttons);

        Controls.Add(body);
        Load += (_, _) => SimpleDialog.FitBody(body);
        AcceptButton = go;
        CancelButton = cancel;

        go.Click += (_, _) =>
        {
            // Checked tokens come first, then typed lines trimmed of spaces and surrounding
            // quotes, with blank lines dropped; Distinct keeps the first case-insensitive
            // occurrence. Example: Desktop and Documenti checked plus lines ` "D:\Presentazioni"
            // `, empty, `%desktop%` gives ["%DESKTOP%", "%DOCUMENTI%", "D:\Presentazioni"].
            var folders = UserFolderLabels
                .Where((_, i) => _userFolders.GetItemChecked(i))
                .Select(f => f.Folder)
                .Concat(_otherFolders.Lines.Select(l => l.Trim().Trim('"')).Where(l => l.Length > 0))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            var request = new Shared.AnalysisRequest(folders, _network.Checked, _pc.Checked);
            // Validate returns null when the choices are acceptable, otherwise a message that is
            // shown inline; returning early keeps the dialog open for correction and leaves
            // Request unset.
            var problem = request.Validate();
            if (problem is not null)
            {
                MessageBox.Show(this, $"Controlla le scelte: {problem}.", Text);
                return;
            }
            Request = request;
            // Setting DialogResult on a modal form closes it, so Request is assigned just before
            // to be readable by the caller.
            DialogResult = DialogResult.OK;
        };
    }
}
