using System.Diagnostics;
using System.Text;

namespace Torvizo.Desktop;

/// <summary>
/// Sfoglia un'analisi ricevuta dal helper, già in chiaro dopo aver messo il PIN: si cerca nelle
/// tabelle, si esporta in una cartella o si chiede un parere a Claude.
/// Le schede: riepilogo, PC, programmi, rete, dispositivi di rete, cartelle, file e il questionario.
/// </summary>
internal sealed class AnalysisViewerForm : Form
{
    // Un file di rapporto enorme non si mostra per intero (per quello c'e' l'esporta in una
    // cartella): i primi caratteri bastano per rendersene conto.
    private const int MaxTextShown = 400_000;

    private readonly Dictionary<string, string> _parts;
    private readonly string _title;

    public AnalysisViewerForm(Dictionary<string, string> parts, string fileName)
    {
        _parts = parts;
        _title = Path.GetFileNameWithoutExtension(fileName);
        Text = $"Analisi - {_title}";
        Icon = AppIcon.Value;
        Font = new Font("Segoe UI", 10F);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(1100, 720);
        StartPosition = FormStartPosition.CenterScreen;

        var tabs = new TabControl { Dock = DockStyle.Fill };
        // Prima il riepilogo.
        if (PartEndingWith("_riepilogo.ini") is { } summary) tabs.TabPages.Add(Page("Riepilogo", Pairs(summary)));
        if (PartEndingWith("_pc.txt") is { } pc) tabs.TabPages.Add(Page("PC", ReadOnlyText(pc)));
        if (PartEndingWith("_pc_programmi.csv") is { } apps) tabs.TabPages.Add(Page("Programmi", Table(apps)));
        if (PartEndingWith("_rete.txt") is { } net) tabs.TabPages.Add(Page("Rete", ReadOnlyText(net)));
        if (PartEndingWith("_rete_dispositivi.csv") is { } devs) tabs.TabPages.Add(Page("Dispositivi di rete", Table(devs)));
        // Names with a known suffix are skipped, otherwise the PC or network parts could land here
        // too. Only the first match is shown.
        if (FolderPart(".txt") is { } folders) tabs.TabPages.Add(Page("Cartelle", ReadOnlyText(folders)));
        if (FolderPart(".csv") is { } files) tabs.TabPages.Add(Page("File", Table(files)));
        if (PartEndingWith("_questionario.txt") is { } answers) tabs.TabPages.Add(Page("Questionario", ReadOnlyText(answers)));

        var export = new Button { Text = "Esporta in una cartella...", AutoSize = true };
        export.Click += (_, _) => Export();
        var claude = new Button { Text = "Chiedi a Claude un parere", AutoSize = true };
        claude.Click += (_, _) => AskClaude();
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(8, 8, 8, 0) };
        buttons.Controls.AddRange(new Control[] { export, claude });

        Controls.Add(tabs);
        // Added after the tabs, so it docks first and takes the bottom strip. The Fill tab control
        // then gets the rest; swapping the two adds lets the tabs cover the buttons.
        Controls.Add(buttons);
    }

    // Prima parte il cui nome termina con il suffisso dato.
    private string? PartEndingWith(string ending) =>
        _parts.FirstOrDefault(p => p.Key.EndsWith(ending, StringComparison.OrdinalIgnoreCase)).Value;

    // Prima parte con l'estensione data che non sia una delle parti con suffisso noto.
    private string? FolderPart(string extension) =>
        _parts.FirstOrDefault(p => p.Key.EndsWith(extension, StringComparison.OrdinalIgnoreCase) && IsFolderPart(p.Key)).Value;

    private static TabPage Page(string title, Control content)
    {
        content.Dock = DockStyle.Fill;
        var page = new TabPage(title) { Padding = new Padding(6) };
        page.Controls.Add(content);
        return page;
    }

    /// <summary>
    /// Over the limit the text is cut with a note: 500,000 characters show the first 400,000 and
    /// both counts.
    /// </summary>
    private static Control ReadOnlyText(string text) => new RichTextBox
    {
        ReadOnly = true, BackColor = Color.White, Font = new Font("Consolas", 9.5F),
        WordWrap = false, DetectUrls = false,
        Text = text.Length <= MaxTextShown ? text
            : text[..MaxTextShown] + $"\n\n[... testo lungo: qui i primi {MaxTextShown:N0} caratteri su {text.Length:N0}. " +
            "Completo con \"Esporta in una cartella\"; i file uno per uno nella scheda \"File\".]",
    };

    // Riepilogo ini: chiave=valore, su due colonne (voce, valore) in una tabella scorrevole.
    private static Control Pairs(string ini)
    {
        var list = HealthUi.Details(("Voce", 260), ("Valore", 760));
        // Removing carriage returns makes CRLF and LF split alike. Splitting in at most two keeps
        // any '=' inside the value; lines without '=' or with an empty key are skipped.
        foreach (var line in ini.Replace("\r", "").Split('\n'))
            if (line.Split('=', 2) is [var key, var value] && key.Length > 0)
                HealthUi.AddPair(list, key, value);
        return list;
    }

    // Il csv: intestazioni in prima riga, poi una riga per voce.
    private static Control Table(string csv)
    {
        // Blank lines are ignored; an empty CSV gives an empty panel with no list or search box.
        var lines = csv.Replace("\r", "").Split('\n').Where(l => l.Length > 0).ToList();
        var layout = new Panel();
        if (lines.Count == 0) return layout;
        var header = Unione.Campi(lines[0]);
        var rows = lines.Skip(1).Select(l => Unione.Campi(l).ToArray()).ToList();
        var shown = rows; // righe correnti della vista (filtrate)
        var list = new ListView
        {
            View = View.Details, FullRowSelect = true, VirtualMode = true, Dock = DockStyle.Fill,
            VirtualListSize = rows.Count,
        };
        foreach (var name in header)
            list.Columns.Add(name, Math.Clamp(name.Length * 11, 90, 320));
        list.RetrieveVirtualItem += (_, e) =>
        {
            // In virtual mode the list asks for rows by index into shown, so VirtualListSize must
            // always equal shown.Count. Short rows get empty cells; cells past the header are not
            // shown.
            var row = shown[e.ItemIndex];
            var item = new ListViewItem(row.Length > 0 ? row[0] : "");
            for (var i = 1; i < header.Count; i++) item.SubItems.Add(i < row.Length ? row[i] : "");
            e.Item = item;
        };
        // Cerca su tutte le colonne: scrivi e la lista si apre sulle sole righe che combaciano
        // (scorrere tutte le righe a vista era la fatica quando l'analisi e' enorme).
        var search = new TextBox { Dock = DockStyle.Top, PlaceholderText = $"Cerca tra {rows.Count:N0} righe..." };
        var pause = new System.Windows.Forms.Timer { Interval = 300 };
        pause.Tick += (_, _) =>
        {
            pause.Stop();
            var query = search.Text.Trim();
            shown = query.Length == 0 ? rows
                : rows.Where(row => row.Any(cell => cell.Contains(query, StringComparison.OrdinalIgnoreCase))).ToList();
            list.VirtualListSize = shown.Count;
            list.Invalidate();
        };
        // Every keystroke restarts the timer, so filtering runs once, 300 ms after typing stops.
        search.TextChanged += (_, _) => { pause.Stop(); pause.Start(); };
        layout.Controls.Add(list);
        // Same docking rule: the search box, added after the list, takes the top first and the
        // list fills what remains.
        layout.Controls.Add(search);
        // Il timer della ricerca sta su un controllo interno (Panel): chi smonta la vista non lascia
        // un timer vivo che poi scatta sul pannello gia' andato.
        layout.Disposed += (_, _) => pause.Dispose();
        return layout;
    }

    // Manda a Claude l'analisi in chiaro (le parti lunghe tagliate) e apre la chat con il parere.
    private void AskClaude()
    {
        var question = new StringBuilder();
        question.AppendLine("Ecco l'analisi di un PC di un cliente (riepilogo, scheda del PC, programmi, rete, cartelle). ");
        question.AppendLine("Dammi un parere da tecnico: problemi, rischi (sicurezza, backup, hardware vecchio, rete), " +
                            "interventi consigliati in ordine di importanza, e cosa proporre al cliente. Sii concreto e conciso.\n");
        // Summary first, then text parts, then the rest; the sort is stable, so parts in one group
        // keep their dictionary order.
        foreach (var (key, text) in _parts.OrderBy(p => p.Key.Contains("riepilogo") ? 0 : p.Key.EndsWith(".txt") ? 1 : 2))
        {
            // A 100,000-character text part sends its first 60,000 plus a note with the full
            // length; CSV parts stop at 30,000.
            var budget = key.EndsWith(".csv", StringComparison.OrdinalIgnoreCase) ? 30_000 : 60_000;
            question.AppendLine($"===== {Path.GetFileName(key)} =====");
            question.AppendLine(text.Length <= budget ? text : text[..budget] + $"\n[... tagliato: {text.Length:N0} caratteri in tutto]");
        }
        new ClaudeChatForm("Claude - parere sull'analisi " + _title, question.ToString()).Show(this);
    }

    // Salva ogni parte dell'analisi in chiaro in una sottocartella scelta dall'utente.
    private void Export()
    {
        using var pick = new FolderBrowserDialog
        {
            Description = "Cartella dove salvare il rapporto IN CHIARO (testo e CSV)",
        };
        if (pick.ShowDialog(this) != DialogResult.OK) return;
        // GetFileName drops any directory in a part key, so every file lands directly in this
        // subfolder; same-named files are overwritten.
        var target = Path.Combine(pick.SelectedPath, MonthlyReportForm.SafeName(_title));
        Directory.CreateDirectory(target);
        // Written as UTF-8 with a byte order mark, so programs opening the text or CSV recognise
        // the encoding.
        foreach (var (key, text) in _parts)
            File.WriteAllText(Path.Combine(target, Path.GetFileName(key)), text, new UTF8Encoding(true));
        // Si apre la cartella appena scritta.
        Process.Start("explorer.exe", $"\"{target}\"");
    }

    // Apre un'analisi a partire dal suo percorso: chiede il PIN, poi la mostra in chiaro. Le sue parti, o null.
    public static Dictionary<string, string>? OpenFile(IWin32Window owner, string path)
    {
        // Only these error types are reported here; any other exception reaches the caller.
        try
        {
            var parts = AnalysisKey.Open(owner, path);
            if (parts is null) return null; // PIN annullato o sbagliato
            // Shown without blocking, so several files picked in Choose open side by side.
            new AnalysisViewerForm(parts, path).Show();
            return parts;
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or System.Security.Cryptography.CryptographicException or UnauthorizedAccessException)
        {
            MessageBox.Show(owner, $"Analisi non apribile:\n{ex.Message}", "Analisi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return null;
        }
    }

    /// <summary>Sceglie uno o più file e apre le analisi; di più analisi scrive anche il rapporto unico.</summary>
    public static void Choose(IWin32Window owner)
    {
        Directory.CreateDirectory(AnalysisKey.Folder);
        using var pick = new OpenFileDialog
        {
            Title = "Apri analisi",
            Filter = "Analisi (*.analisi)|*.analisi",
            InitialDirectory = AnalysisKey.Folder,
            Multiselect = true,
        };
        if (pick.ShowDialog(owner) != DialogResult.OK) return;
        var opened = new List<Tuple<string, Dictionary<string, string>>>();
        foreach (var file in pick.FileNames)
            if (OpenFile(owner, file) is { } parts) opened.Add(Tuple.Create(file, parts));
        if (opened.Count < 2) return;
        using var folder = new FolderBrowserDialog { Description = $"Cartella dove salvare il rapporto unico delle {opened.Count} analisi" };
        if (folder.ShowDialog(owner) == DialogResult.OK)
            MessageBox.Show(owner, "Rapporto unico scritto:\n" + string.Join("\n", Merge(opened, folder.SelectedPath)), "Analisi");
    }

    // Unione legge le parti per il loro suffisso («_riepilogo.ini», «_rete_dispositivi.csv»...), non per il nome intero.
    internal static List<string> Merge(List<Tuple<string, Dictionary<string, string>>> opened, string folder) =>
        Unione.Scrivi(opened.Select(o => Tuple.Create(o.Item1, o.Item2.ToDictionary(
            p => Analisi.Suffissi.FirstOrDefault(s => Path.GetFileNameWithoutExtension(p.Key).EndsWith(s, StringComparison.OrdinalIgnoreCase)) is { } s
                ? s + Path.GetExtension(p.Key) : p.Key,
            p => p.Value))).ToList(), folder);

    // Vero se il nome non termina con nessuno dei suffissi noti delle parti.
    internal static bool IsFolderPart(string key) =>
        !Analisi.Suffissi.Any(s => Path.GetFileNameWithoutExtension(key).EndsWith(s, StringComparison.OrdinalIgnoreCase));
}
