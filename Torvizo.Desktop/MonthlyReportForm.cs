using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using Torvizo.Shared;

namespace Torvizo.Desktop;

/// <summary>
/// Il riepilogo mensile per un cliente: si sceglie mese e cliente, si raccolgono i dati dei suoi
/// PC e si salva la pagina HTML da mandargli (o stampare in PDF).
/// </summary>
internal sealed class MonthlyReportForm : SimpleDialog
{
    // Il marchio in testa e in fondo al riepilogo.
    private static readonly ReportBrand Brand = new(
        "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 150 40\"><text x=\"0\" y=\"29\" font-size=\"26\" font-weight=\"bold\" fill=\"#7c3aed\">DrabeVel</text></svg>",
        "DrabeVel - assistenza informatica per studi e piccole aziende");

    private readonly HealthApi _api;
    private readonly List<HealthStatus> _statuses;
    private readonly ComboBox _month = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
    private readonly ComboBox _customer = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
    private readonly Label _status;

    public MonthlyReportForm(HealthApi api, List<HealthStatus> statuses) : base("Riepilogo mensile")
    {
        _api = api;
        _statuses = statuses;
        Icon = AppIcon.Value;
        AddText("Il riepilogo del mese per il cliente: stato dei suoi PC, problemi, interventi fatti e consigli, in una pagina da mandargli o stampare.");
        AddText("Mese", bold: true);
        Add(_month);
        AddText("Cliente", bold: true);
        Add(_customer);
        _status = AddText("", color: Color.DimGray);

        // Dal mese in corso ai dodici prima; di solito si fa a inizio mese per quello appena finito.
        var first = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        for (var i = 0; i <= 12; i++)
            _month.Items.Add(MonthlyReport.MonthName(first.AddMonths(-i).Year, first.AddMonths(-i).Month));
        _month.SelectedIndex = 1;
        _customer.Items.AddRange(statuses.Select(s => s.Impostazioni.Cliente).Distinct()
            .OrderBy(c => c, StringComparer.CurrentCultureIgnoreCase).ToArray<object>());
        if (_customer.Items.Count > 0)
            _customer.SelectedIndex = 0;

        var create = new Button { Text = "Crea riepilogo..." };
        var close = new Button { Text = "Chiudi", DialogResult = DialogResult.Cancel };
        AddButtons(create, close);
        AcceptButton = create;
        CancelButton = close;
        create.Click += async (_, _) =>
        {
            if (_customer.SelectedItem is not string customer)
                return;
            var month = first.AddMonths(-_month.SelectedIndex);
            using var save = new SaveFileDialog
            {
                Filter = "Pagina web (*.html)|*.html",
                FileName = SafeName($"Riepilogo {_month.Text} - {customer}") + ".html",
            };
            if (save.ShowDialog(this) != DialogResult.OK)
                return;
            create.Enabled = false;
            _status.Text = "Raccolgo i dati dei PC...";
            try
            {
                File.WriteAllText(save.FileName, await BuildAsync(month.Year, month.Month, customer), new UTF8Encoding(true));
                _status.Text = "Salvato: " + Path.GetFileName(save.FileName);
                try { Process.Start(new ProcessStartInfo(save.FileName) { UseShellExecute = true }); }
                catch (Exception ex) { _status.Text = $"Salvato in {save.FileName}, non aperto: {ex.Message}"; }
            }
            catch (Exception ex)
            {
                _status.Text = "Riepilogo non creato: " + ex.Message;
            }
            finally
            {
                create.Enabled = true;
            }
        };
    }

    /// <summary>La pagina del mese per i PC del cliente, con i dati letti adesso dal server.</summary>
    internal async Task<string> BuildAsync(int year, int month, string customer)
    {
        var tz = TimeZoneInfo.FindSystemTimeZoneById("Europe/Rome");
        var (start, _) = MonthlyReport.MonthRange(year, month, tz);
        // Lo storico si chiede in giorni da oggi: quanti bastano a tornare all'inizio del mese.
        var days = (int)Math.Ceiling((DateTimeOffset.Now - start).TotalDays) + 1;
        var pcs = new List<MonthlyPc>();
        foreach (var s in _statuses.Where(s => s.Impostazioni.Cliente == customer))
        {
            pcs.Add(new MonthlyPc(
                await _api.GetStatusAsync(s.DeviceId) ?? s,
                await _api.GetLatestAsync(s.DeviceId),
                await _api.GetHistoryAsync(s.DeviceId, days),
                await _api.GetProblemLogAsync(s.DeviceId),
                await _api.GetCommandLogAsync(s.DeviceId, all: true)));
        }
        return MonthlyReport.BuildHtml(customer, year, month, pcs, Brand, DateTimeOffset.Now, tz);
    }

    /// <summary>
    /// Un titolo come nome di file o cartella che Windows accetta: i caratteri vietati diventano
    /// "_", niente spazi o punti in fondo, niente nomi riservati (CON, NUL, COM1...).
    /// </summary>
    public static string SafeName(string title)
    {
        var name = new string(title.Select(c => c < ' ' || "<>:\"/\\|?*".Contains(c) ? '_' : c).ToArray());
        name = name.Length > 100 ? name[..100] : name;
        name = name.Trim().TrimEnd('.', ' ');
        return name.Length == 0 || Regex.IsMatch(name, @"^(CON|PRN|AUX|NUL|COM\d|LPT\d)(\.|$)", RegexOptions.IgnoreCase)
            ? "_" + name
            : name;
    }
}
