/*
 * Builds a printable A4 HTML monthly summary for one client and a list of PCs. BuildHtml computes
 * the local month range once with MonthRange. For each PC it filters the health points, problem
 * events and command log to that range, then renders figures, an inline SVG temperature chart, a
 * current-state table, the month's problems, the remote work done and rule-based advice. Dates are
 * converted into the given time zone and formatted with the Italian culture. Text taken from data
 * goes through Enc, except the brand logo, which is inserted as markup, and the CurrentState
 * values, which encode their own parts.
 */
using System.Globalization;
using System.Net;
using System.Text;

namespace Torvizo.Shared;

/// <summary>
/// Dati mensili e HTML del riepilogo mensile per il cliente.
/// </summary>
public static class MonthlyReport
{
    /// <summary>Max voci del registro comandi: oltre, l'elenco degli interventi del mese puo' essere parziale.</summary>
    public const int CommandLogMax = 500;

    /// <summary>Intervallo [yyyy-mm-01, +1 mese) nel fuso, come DateTimeOffset.</summary>
    public static (DateTimeOffset Start, DateTimeOffset End) MonthRange(int year, int month, TimeZoneInfo tz)
    {
        // The kind is Unspecified so GetUtcOffset reads the value as wall-clock time in tz. Each
        // endpoint gets its own offset, so in a month where clocks move forward one hour the range
        // lasts 31 days minus an hour. This is why callers round the day count.
        var start = new DateTime(year, month, 1, 0, 0, 0, DateTimeKind.Unspecified);
        var end = start.AddMonths(1);
        // Start is inclusive and End exclusive; every filter in this class uses >= start and <
        // end.
        return (new DateTimeOffset(start, tz.GetUtcOffset(start)), new DateTimeOffset(end, tz.GetUtcOffset(end)));
    }

    /// <summary>
    /// Uses the Italian culture, so year 2024, month 3 gives "marzo 2024".
    /// </summary>
    public static string MonthName(int year, int month)
        => new DateTime(year, month, 1).ToString("MMMM yyyy", It);

    /// <summary>
    /// Shared by every date and "N0" number format in this class.
    /// </summary>
    private static readonly CultureInfo It = CultureInfo.GetCultureInfo("it-IT");

    /// <summary>
    /// Statistiche del mese per un PC: misurazioni nel mese, giorni acceso, temperature.
    /// CpuAvg e' la media delle misurazioni con un valore; CpuMax il picco con la data.
    /// </summary>
    public sealed record Stats(int Checks, int DaysOn, int DaysInMonth,
        float? CpuAvg, float? CpuMax, DateTimeOffset? CpuMaxAt, float? GpuMax, float? LoadAvg, float? RamAvg);

    public static Stats ComputeStats(IEnumerable<HealthPoint> allPoints,
        DateTimeOffset start, DateTimeOffset end, TimeZoneInfo tz)
    {
        // Every statistic below is computed only on points whose T lies in the half-open month
        // range.
        var points = allPoints.Where(p => p.T >= start && p.T < end).ToList();
        // float? non e' IComparable: per il picco con la data prendo il PUNTO e leggo la data da li'
        var peak = points.Where(p => p.Ct is not null).MaxBy(p => p.Ct);
        // Rounding absorbs the daylight-saving hour: 30.96 days becomes 31.
        var daysInMonth = (int)Math.Round((end - start).TotalDays);
        // Counts distinct local calendar dates with at least one point, so a single point makes a
        // day count as on. A late-evening UTC point may land on the next local date.
        var daysOn = points.Select(p => TimeZoneInfo.ConvertTime(p.T, tz).Date).Distinct().Count();

        // Returns null when no point has the value, instead of letting Average throw on an empty
        // list.
        float? Avg(Func<HealthPoint, float?> f)
        {
            var vs = points.Select(f).Where(x => x is not null).Select(x => x!.Value).ToList();
            return vs.Count == 0 ? null : vs.Average();
        }
        // Checks counts all points in range, even ones with no values. CpuMaxAt prefers the peak's
        // Cta and falls back to its T. Max over float? yields null when no point has Gt.
        return new Stats(points.Count, daysOn, daysInMonth,
            Avg(p => p.Ca), peak?.Ct, peak?.Cta ?? peak?.T,
            points.Where(p => p.Gt is not null).Select(p => p.Gt).Max(),
            Avg(p => p.Cl), Avg(p => p.Rp));
    }

    /// <summary>Problemi che interessano il mese, dal piu' grave al primo comparso.</summary>
    public static List<ProblemEvent> ProblemsInMonth(IEnumerable<ProblemEvent> all,
        DateTimeOffset start, DateTimeOffset end)
        => all.Where(e => e.Dal < end && (e.Al ?? DateTimeOffset.MaxValue) >= start)
            .OrderByDescending(e => e.Livello == "rosso").ThenBy(e => e.Dal).ToList();

    /// <summary>Interventi riusciti nel mese: data e descrizione per il cliente.</summary>
    public static List<(DateTimeOffset At, string Text)> WorkInMonth(IEnumerable<CommandEntry> all,
        DateTimeOffset start, DateTimeOffset end)
        => all.Where(c => c.Esito?.Stato == "riuscito" && c.Comando.Kind != CommandKinds.UpdateHelper)
            .Select(c => (At: c.Esito!.Fine ?? c.Comando.CreatedAt, Text: CustomerText(c.Comando)))
            .Where(x => x.At >= start && x.At < end)
            .OrderBy(x => x.At).ToList();

    /// <summary>
    /// Intervento in linguaggio da cliente. Ogni comando ha un descrittore tecnico
    /// (<see cref="CommandKinds"/>): qui si aggiungono argomenti e tipi che la descrizione
    /// generica non mostra, e si torna al descrittore per quelli che non vi compaiono.
    /// </summary>
    public static string CustomerText(RemoteCommand c)
    {
        // A missing argument becomes an empty string, so an install with no "id" renders as
        // "Installato il programma " with nothing after it.
        string Arg(string k) => c.Args.TryGetValue(k, out var v) ? v : "";
        // id winget "Editore.Programma" nella forma leggibile "Editore Programma"
        static string Pretty(string wingetId) => wingetId.Replace('.', ' ');
        // Only the listed kinds get customer wording; every other kind falls back to
        // CommandKinds.Describe. InstallFile keeps just the file name without folder or extension,
        // so "setup.exe" gives "setup".
        return c.Kind switch
        {
            CommandKinds.WingetInstall => $"Installato il programma {Pretty(Arg("id"))}",
            CommandKinds.WingetUpgrade => Arg("id") == "tutti" ? "Aggiornati i programmi installati" : $"Aggiornato il programma {Pretty(Arg("id"))}",
            CommandKinds.WingetList => "Controllo degli aggiornamenti dei programmi",
            CommandKinds.Uninstall => $"Disinstallato il programma {Arg("nome")}",
            CommandKinds.InstallFile => $"Installato il programma {Path.GetFileNameWithoutExtension(Arg("nome"))}",
            CommandKinds.WindowsUpdate => "Installati gli aggiornamenti di Windows",
            CommandKinds.Restart => "Riavvio del computer",
            CommandKinds.AntivirusScan => Arg("tipo") == "completa" ? "Scansione antivirus completa" : "Scansione antivirus rapida",
            CommandKinds.Cleanup => "Pulizia dei file temporanei",
            _ => CommandKinds.Describe(c),
        };
    }

    /// <summary>
    /// Problema in linguaggio da cliente: il testo dei problemi porta l'invito tecnico
    /// "(proponi Torvizo)" per l'assistenza, qui tolto.
    /// </summary>
    public static string CustomerProblem(string text) => text.Replace(" (proponi Torvizo)", "").Trim();

    /// <summary>
    /// Consigli dell'assistente al cliente: regole prese dai problemi effettivi del PC.
    /// Testo semplice, pensato per chi non e' tecnico.
    /// </summary>
    public static List<string> Advice(MonthlyPc pc, Stats stats, List<ProblemEvent> monthProblems)
    {
        // Messages are appended in a fixed order: hardware rules first, then temperature, events
        // and uptime.
        var a = new List<string>();
        // With no latest report, every rule inside the null check is skipped and only the stats-
        // and code-based rules apply.
        var h = pc.Latest;
        // Codes of the problems active now, matched exactly below.
        var codes = pc.Status.Problemi.Select(p => p.Codice).ToHashSet();
        // Matches by ordinal prefix against both the month's events and the current codes. A
        // problem fixed mid-month still triggers advice.
        bool Had(string prefix) => monthProblems.Any(e => e.Codice.StartsWith(prefix, StringComparison.Ordinal))
            || codes.Any(on => on.StartsWith(prefix, StringComparison.Ordinal));

        // Rules from here on read the latest report only.
        if (h is not null)
        {
            // Having no backup source takes precedence; the "backup" code message is shown only
            // when a source exists.
            if (h.Backup.Source is null)
                a.Add("Non abbiamo trovato nessun backup: se il disco si rompe o arriva un virus i dati vanno persi. Ti proponiamo Torvizo, il backup automatico che controlliamo noi.");
            else if (codes.Contains("backup"))
                a.Add("Il backup non funziona come dovrebbe: lo controlliamo noi alla prossima occasione.");

            // For each disk only the first matching rule applies: failure, then life below 50%,
            // then the HDD suggestion.
            foreach (var d in h.Disks)
            {
                // Any flagged failure wins over the remaining-life check.
                if (d.Health == "guasto" || d.PredictFailure == true)
                    a.Add($"Il disco {d.Name} segnala un guasto: va sostituito al più presto, prima di perdere i dati.");
                else if (d.LifePct is { } life && life < 50)
                    a.Add($"Il disco {d.Name} ha consumato buona parte della sua vita (resta il {Math.Round(life)}%): conviene programmarne la sostituzione.");
                else if (d.Media == "HDD" && d.SizeGb > 0 && h.Disks.Count(x => x.Media is "SSD" or "NVMe") == 0)
                    a.Add($"Il disco {d.Name} è di tipo meccanico: passare a un SSD rende il computer molto più veloce all'accensione e nell'uso.");
            }
            // Volumes under 20 GB are ignored, which also keeps FreeGb / TotalGb away from a zero
            // divisor. A 500 GB volume with 40 GB free is flagged (8%); so is a 100 GB volume with
            // 14 GB free (under 15 GB).
            foreach (var v in h.Volumes.Where(v => v.TotalGb >= 20 && (v.FreeGb / v.TotalGb < 0.10 || v.FreeGb < 15)))
                a.Add($"Il disco {v.Letter}: è quasi pieno (liberi {v.FreeGb:0} GB): conviene una pulizia o un disco più grande.");

            // Exact code match on the current status only, not on the month's events.
            if (codes.Contains("windows-supporto"))
                a.Add("Questa versione di Windows non riceve più (o sta per non ricevere) gli aggiornamenti di sicurezza: conviene aggiornarla, oppure valutare un computer nuovo se non è compatibile.");
            // Only an explicit false triggers the message; null, meaning unknown, does not.
            if (h.Pc.Activated == false)
                a.Add("Windows non risulta attivato: serve una licenza valida.");
            // Shown only when the capacity is known and below 70%.
            if (h.Battery?.CapacityPct is { } cap && cap < 70)
                a.Add($"La batteria tiene solo il {cap}% della carica originale: conviene sostituirla.");
            // At most one RAM message. Less than 7.5 GB installed wins over high average usage of
            // 80% or more.
            if (h.Pc.RamGb > 0 && h.Pc.RamGb < 7.5)
                a.Add($"Il computer ha solo {h.Pc.RamGb:0} GB di memoria RAM: aggiungerne lo rende più veloce con più programmi aperti.");
            else if (stats.RamAvg is { } ram && ram >= 80)
                a.Add($"La memoria RAM è spesso piena (in media al {stats.RamAvg:0}%): aggiungerne rende il computer più veloce.");
        }
        // Checked even without a latest report, because it uses the month's peak from
        // ComputeStats.
        if (stats.CpuMax is { } cpu && cpu >= HealthLimits.CpuRed)
            a.Add($"Il processore ha raggiunto {cpu:0} °C: conviene una pulizia interna dalla polvere (ventole e dissipatore) e il cambio della pasta termica.");
        // Had also counts events that started and ended within the month.
        if (Had("schermate-blu"))
            a.Add("Ci sono state schermate blu (blocchi improvvisi di Windows): consigliamo un controllo di memoria, disco e driver.");
        if (Had("spegnimenti"))
            a.Add("Il computer si è spento all'improvviso più volte: può dipendere dalla corrente (un gruppo di continuità lo protegge) o dal surriscaldamento.");
        // Exact code, current status only.
        if (codes.Contains("acceso"))
            a.Add("Il computer resta acceso per settimane senza riavvio: spegnerlo o riavviarlo almeno una volta a settimana evita rallentamenti.");
        // Removes identical messages, for example two mechanical disks reported with the same
        // name.
        return a.Distinct().ToList();
    }

    /// <summary>
    /// Riepilogo del mese per il cliente: documento semplice, in linguaggio da cliente,
    /// con marchio del rivenditore. Formato A4 (CSS print).
    /// Nulla di tecnico grezzo: GUID, chiavi del master, timestamp utc.
    /// </summary>
    public static string BuildHtml(string client, int year, int month, IReadOnlyList<MonthlyPc> pcs,
        ReportBrand brand, DateTimeOffset generatedAt, TimeZoneInfo tz)
    {
        // Both local helpers convert into tz before formatting, so no UTC timestamp reaches the
        // page.
        string Day(DateTimeOffset t) => FormatDay(t, tz);
        // Produces text such as "14/03 alle 15:20".
        string DayTime(DateTimeOffset t) => TimeZoneInfo.ConvertTime(t, tz).ToString("dd/MM 'alle' HH:mm", It);

        // One range shared by every PC in the report.
        var (start, end) = MonthRange(year, month, tz);
        // Used in the title, header and intro.
        var monthName = MonthName(year, month);
        // The worst level across PCs: any "rosso" gives rosso, else any "giallo" gives giallo,
        // else verde. An empty list or any other value counts as verde.
        var overall = pcs.Select(p => p.Status.Livello).Contains("rosso") ? "rosso"
            : pcs.Select(p => p.Status.Livello).Contains("giallo") ? "giallo" : "verde";
        // The same level string also becomes the CSS class of the result box.
        var (esito, summary) = overall switch
        {
            "rosso" => ("Richiede attenzione", "C'è almeno un problema importante: lo trovi qui sotto, con cosa consigliamo di fare."),
            "giallo" => ("Quasi tutto in ordine", "Qualche punto da tenere d'occhio, spiegato qui sotto."),
            _ => ("Tutto in ordine", "Nessun problema da segnalare."),
        };

        // The whole document is built by appending, in this order.
        var sb = new StringBuilder();
        // In this verbatim interpolated string, CSS braces are doubled so they are not read as
        // interpolation holes.
        sb.Append($@"<!DOCTYPE html>
<html lang=""it""><head><meta charset=""utf-8""><title>Riepilogo {Enc(monthName)} - {Enc(client)}</title>
<style>
@page {{ size: A4; margin: 14mm 14mm 16mm 14mm; }}
* {{ box-sizing: border-box; }}
body {{ font-family: ""Segoe UI"", Arial, sans-serif; color: #1f2937; font-size: 10.5pt; line-height: 1.45; margin: 0; }}
header {{ display: flex; justify-content: space-between; align-items: center; border-bottom: 3px solid #7c3aed; padding-bottom: 8px; }}
header svg {{ height: 42px; width: auto; }}
header .t {{ text-align: right; }}
header .t b {{ display: block; font-size: 15pt; color: #111827; }}
header .t span {{ color: #6b7280; }}
h1 {{ font-size: 17pt; margin: 18px 0 4px; }}
h2 {{ font-size: 13.5pt; margin: 0 0 2px; color: #111827; }}
h3 {{ font-size: 11pt; margin: 14px 0 6px; color: #5b21b6; text-transform: uppercase; letter-spacing: .04em; }}
p {{ margin: 4px 0; }}
.intro {{ color: #4b5563; }}
.esito {{ border-radius: 10px; padding: 12px 16px; margin: 14px 0 8px; }}
.esito b {{ font-size: 14pt; display: block; }}
.verde {{ background: #dcfce7; color: #14532d; }} .giallo {{ background: #fef9c3; color: #713f12; }} .rosso {{ background: #fee2e2; color: #7f1d1d; }}
.pc {{ margin-top: 22px; border-top: 1px solid #e5e7eb; padding-top: 14px; }}
.pc .sotto {{ color: #6b7280; margin-bottom: 4px; }}
.cifre {{ display: flex; gap: 10px; margin: 8px 0; }}
.cifra {{ flex: 1; background: #f5f3ff; border-radius: 8px; padding: 8px 10px; }}
.cifra b {{ display: block; font-size: 15pt; color: #4c1d95; }}
.cifra span {{ font-size: 9pt; color: #6b7280; }}
table {{ width: 100%; border-collapse: collapse; }}
td {{ padding: 5px 6px; border-bottom: 1px solid #f3f4f6; vertical-align: top; }}
td.v {{ width: 30%; font-weight: 600; }}
.pallino {{ display: inline-block; width: 9px; height: 9px; border-radius: 50%; margin-right: 6px; }}
.p-verde {{ background: #16a34a; }} .p-giallo {{ background: #ca8a04; }} .p-rosso {{ background: #dc2626; }}
ul {{ margin: 4px 0; padding-left: 18px; }} li {{ margin: 3px 0; }}
.nota {{ color: #6b7280; font-size: 9pt; }}
.consigli {{ background: #eff6ff; border-left: 4px solid #0891b2; padding: 8px 12px; border-radius: 6px; }}
.blocco {{ break-inside: avoid; }}
footer {{ margin-top: 26px; border-top: 1px solid #e5e7eb; padding-top: 8px; color: #6b7280; font-size: 8.5pt; text-align: center; }}
</style></head><body>
<header><div>{brand.LogoSvg ?? ""}</div><div class=""t""><b>Riepilogo dei computer</b><span>{Enc(monthName)}</span></div></header>
<h1>{Enc(client)}</h1>
<p class=""intro"">Ecco come sono andati i tuoi computer a {Enc(monthName)}. I controlli sono automatici, ogni 15 minuti, e riguardano
solo dati tecnici (dischi, temperature, aggiornamenti, antivirus, backup): nessun file né dato personale viene letto.</p>
<div class=""esito {overall}""><b>{esito}</b>{summary}</div>");

        // PCs are sorted by computer name, falling back to DeviceId, case-insensitively in the
        // current culture.
        foreach (var pc in pcs.OrderBy(p => p.Status.Computer ?? p.Status.DeviceId, StringComparer.CurrentCultureIgnoreCase))
        {
            // These three calls each filter to the month. ProblemsInMonth keeps events overlapping
            // the range, including open ones, with "rosso" first and then by start. WorkInMonth
            // keeps "riuscito" commands other than UpdateHelper, dated by Esito.Fine or else
            // CreatedAt, sorted by that date.
            var stats = ComputeStats(pc.Points, start, end, tz);
            var monthProblems = ProblemsInMonth(pc.Problems, start, end);
            var work = WorkInMonth(pc.Commands, start, end);
            var h = pc.Latest;
            // Name fallback: status name, then the name in the latest report, then DeviceId.
            var nome = pc.Status.Computer ?? h?.Pc.Computer ?? pc.Status.DeviceId;
            // Empty when there is no latest report.
            var modello = h is null ? "" : ModelName(h.Pc.Manufacturer, h.Pc.Model);

            // The dot's colour class comes from the PC's current level.
            sb.Append($@"<section class=""pc""><div class=""blocco""><h2><span class=""pallino p-{Enc(pc.Status.Livello)}""></span>{Enc(nome)}</h2>");
            // The " · " separator appears only when a model is shown; Enc turns a null Os into an
            // empty string.
            sb.Append($@"<div class=""sotto"">{Enc(modello)}{(modello.Length > 0 && h is not null ? " · " : "")}{Enc(h?.Pc.Os)}</div>");
            sb.Append(@"<div class=""cifre"">");
            // Italian "N0" groups thousands with a dot: 2880 becomes "2.880".
            Figure(sb, stats.Checks.ToString("N0", It), "controlli automatici nel mese");
            // For example "18 su 31".
            Figure(sb, $"{stats.DaysOn} su {stats.DaysInMonth}", "giorni in cui era acceso");
            // Shows a dash when no point in the month has the value.
            Figure(sb, stats.CpuAvg is { } ca ? $"{ca:0} °C" : "—", "temperatura media del processore");
            // The label carries the peak's local date and time when known.
            Figure(sb, stats.CpuMax is { } cm ? $"{cm:0} °C" : "—", stats.CpuMaxAt is { } at ? $"massima, il {DayTime(at)}" : "temperatura massima");
            sb.Append("</div>");
            // TemperatureChart can still return an empty string when no point has Ct.
            if (stats.Checks > 0)
                sb.Append(TemperatureChart(pc.Points, start, end, tz));
            sb.Append("</div>");

            // The current-state table needs a latest report.
            if (h is not null)
            {
                sb.Append($@"<div class=""blocco""><h3>Situazione al {Enc(Day(h.At))}</h3><table>");
                // Values from CurrentState are already HTML, with <br> and encoded parts, so they
                // are appended without Enc; names are encoded.
                foreach (var (name, val, level) in CurrentState(h, pc.Status, tz))
                    sb.Append($@"<tr><td class=""v""><span class=""pallino p-{level}""></span>{Enc(name)}</td><td>{val}</td></tr>");
                sb.Append("</table></div>");
            }

            sb.Append(@"<div class=""blocco""><h3>Problemi del mese</h3>");
            // An empty list prints a sentence rather than an empty table.
            if (monthProblems.Count == 0)
                sb.Append("<p>Nessun problema rilevato.</p>");
            else
            {
                sb.Append("<table>");
                foreach (var e in monthProblems)
                {
                    // Point events show only their start day. A resolved event whose start and end
                    // fall on the same local day reads "il <giorno>, risolto". Otherwise it reads
                    // "dal <giorno> al <giorno>, risolto", and an open event reads "dal <giorno>,
                    // ancora presente".
                    var periodo = WindowCodes.Contains(e.Codice) ? $"il {Day(e.Dal)}"
                        : e.Al is { } al ? (Day(e.Dal) == Day(al) ? $"il {Day(e.Dal)}, risolto" : $"dal {Day(e.Dal)} al {Day(al)}, risolto")
                        : $"dal {Day(e.Dal)}, ancora presente";
                    // Red maps to "Importante", any other level to "Da tenere d'occhio"; the text
                    // first goes through CustomerProblem.
                    sb.Append($@"<tr><td class=""v""><span class=""pallino p-{Enc(e.Livello)}""></span>{(e.Livello == "rosso" ? "Importante" : "Da tenere d'occhio")}</td><td>{Enc(CustomerProblem(e.Testo))}<br><span class=""nota"">{Enc(periodo)}</span></td></tr>");
                }
                sb.Append("</table>");
            }
            sb.Append("</div>");

            sb.Append(@"<div class=""blocco""><h3>Interventi fatti da remoto</h3>");
            if (work.Count == 0)
                sb.Append("<p>Nessun intervento necessario questo mese.</p>");
            else
            {
                sb.Append("<ul>");
                // Each line is the local day and the customer wording built by CustomerText.
                foreach (var (quando, testo) in work)
                    sb.Append($"<li>{Enc(Day(quando))} – {Enc(testo)}</li>");
                sb.Append("</ul>");
            }
            // When the log has reached CommandLogMax entries and its oldest entry is newer than
            // the month start, earlier work from this month may be missing. Count >= 500 also
            // guarantees Min has elements.
            if (pc.Commands.Count >= CommandLogMax && pc.Commands.Min(c => c.Comando.CreatedAt) > start)
                sb.Append(@"<p class=""nota"">Elenco parziale: alcuni interventi di inizio mese non sono più nel registro.</p>");
            sb.Append("</div>");

            // Advice receives the same stats and month problems shown above.
            var consigli = Advice(pc, stats, monthProblems);
            // The advice block is omitted entirely when there are no messages.
            if (consigli.Count > 0)
            {
                sb.Append(@"<div class=""blocco""><h3>I nostri consigli</h3><div class=""consigli""><ul>");
                foreach (var c in consigli) sb.Append($"<li>{Enc(c)}</li>");
                sb.Append("</ul></div></div>");
            }
            sb.Append("</section>");
        }

        // The generation day is also shown in the local zone.
        sb.Append($@"<footer>{Enc(brand.Footer)}<br>Riepilogo creato il {Enc(Day(generatedAt))}</footer></body></html>");
        return sb.ToString();
    }

    /// <summary>"Dell Inc." + "OptiPlex 3090" -> "Dell OptiPlex 3090".</summary>
    public static string ModelName(string? manufacturer, string? model)
    {
        // Trimming happens before the emptiness and prefix checks.
        manufacturer = manufacturer?.Trim();
        model = model?.Trim();
        // With no model, the manufacturer alone is returned, or an empty string when both are
        // missing.
        if (string.IsNullOrEmpty(model)) return manufacturer ?? "";
        // The model is kept alone when it already starts with the manufacturer's first word,
        // ignoring case: "Acme Corp." with "ACME X1" gives "ACME X1".
        if (string.IsNullOrEmpty(manufacturer) || model.StartsWith(manufacturer.Split(' ')[0], StringComparison.OrdinalIgnoreCase))
            return model;
        // Otherwise both trimmed parts are joined as they are: "Acme Corp." with "X1" gives "Acme
        // Corp. X1".
        return manufacturer + " " + model;
    }

    /// <summary>
    /// Encodes both strings, so callers pass plain text.
    /// </summary>
    private static void Figure(StringBuilder sb, string value, string label)
        => sb.Append($@"<div class=""cifra""><b>{WebUtility.HtmlEncode(value)}</b><span>{WebUtility.HtmlEncode(label)}</span></div>");

    /// <summary>
    /// Grafico SVG delle temperature del mese: per ogni giorno la massima della giornata
    /// (Ct) e la media (Ca), con le soglie di avviso (giallo/rosso). Nessuna dipendenza:
    /// SVG inline, si stampa come il resto del riepilogo.
    /// </summary>
    public static string TemperatureChart(IEnumerable<HealthPoint> allPoints,
        DateTimeOffset start, DateTimeOffset end, TimeZoneInfo tz)
    {
        // Sizes are SVG user units; the plot lies inside the left, right, top and bottom margins.
        const double W = 680, H = 170, left = 34, right = 8, top = 10, bottom = 22;
        // Uses the same half-open filter as ComputeStats.
        var points = allPoints.Where(p => p.T >= start && p.T < end).ToList();

        // Day indexes are counted from the local date of the month start, so index 0 is day 1.
        var startDay = TimeZoneInfo.ConvertTime(start, tz).Date;
        // Rounded so a daylight-saving month still has its full day count.
        var days = (int)Math.Round((end - start).TotalDays);
        // Per local day: Max is the highest non-null Ct, and Avg the mean of non-null Ca. Either
        // is NaN when that day has no values, since DefaultIfEmpty puts a null or NaN into an
        // empty group.
        var byDay = points.GroupBy(p => (TimeZoneInfo.ConvertTime(p.T, tz).Date - startDay).Days)
            .ToDictionary(g => g.Key, g => (
                Max: g.Select(p => p.Ct).Where(v => v is not null).DefaultIfEmpty().Max() ?? float.NaN,
                Avg: g.Where(p => p.Ca is not null).Select(p => p.Ca!.Value).DefaultIfEmpty(float.NaN).Average()));

        // Returns no chart when no day has a Max, even if averages exist.
        if (byDay.Values.All(v => float.IsNaN(v.Max))) return "";

        // Asse verticale: da 20 °C fin sopra la massima vista, almeno fino a 100
        var axisTop = Math.Max(100, Math.Ceiling(byDay.Values.Where(v => !float.IsNaN(v.Max)).Max(v => v.Max) / 10f) * 10);
        // Day indexes spread evenly across the plot width. With 31 days, day 0 sits at 34, day 30
        // at 672, and each step is about 21.3 units; a single day is centred.
        double X(int d) => left + (W - left - right) * (days <= 1 ? 0.5 : d / (double)(days - 1));
        // The mapping puts 20 °C at the bottom of the plot and axisTop at its top, and clamps values
        // outside that span. With axisTop=100, Y(60) = 10 + 138 × 0.5 = 79.
        double Y(double t) => top + (H - top - bottom) * (1 - (Math.Clamp(t, 20, axisTop) - 20) / (axisTop - 20));

        // The SVG is inline text appended to the report.
        var sb = new StringBuilder();
        // The viewBox keeps the drawing at 680×170 units while width 100% scales it to the page.
        sb.Append($@"<svg viewBox=""0 0 {Num(W)} {Num(H)}"" width=""100%"" style=""margin-top:6px"" xmlns=""http://www.w3.org/2000/svg"" font-family=""Segoe UI, Arial"" font-size=""9"">");
        for (double t = 20; t <= axisTop; t += 20)
            sb.Append($@"<line x1=""{Num(left)}"" x2=""{Num(W - right)}"" y1=""{Num(Y(t))}"" y2=""{Num(Y(t))}"" stroke=""#f3f4f6""/><text x=""{Num(left - 4)}"" y=""{Num(Y(t) + 3)}"" text-anchor=""end"" fill=""#9ca3af"">{Num(t)}°</text>");
        // Y clamps each threshold into the axis span, so the dashed line stays inside the plot.
        sb.Append($@"<line x1=""{Num(left)}"" x2=""{Num(W - right)}"" y1=""{Num(Y(HealthLimits.CpuYellow))}"" y2=""{Num(Y(HealthLimits.CpuYellow))}"" stroke=""#ca8a04"" stroke-dasharray=""4 3""/>");
        sb.Append($@"<line x1=""{Num(left)}"" x2=""{Num(W - right)}"" y1=""{Num(Y(HealthLimits.CpuRed))}"" y2=""{Num(Y(HealthLimits.CpuRed))}"" stroke=""#dc2626"" stroke-dasharray=""4 3""/>");
        // Labels are 1-based. Past 20 days only every fifth day is labelled: 1, 6, 11, 16, 21, 26,
        // 31.
        for (int d = 0; d < days; d += days > 20 ? 5 : 1)
            sb.Append($@"<text x=""{Num(X(d))}"" y=""{Num(H - 6)}"" text-anchor=""middle"" fill=""#9ca3af"">{d + 1}</text>");

        // Draws one series, breaking it into separate segments at days without a value so gaps are
        // not bridged.
        void Line(Func<(float Max, float Avg), float> pick, string color, double width)
        {
            var segment = new List<string>();
            for (int d = 0; d < days; d++)
            {
                // A day either extends the current segment or, when missing, closes it.
                if (byDay.TryGetValue(d, out var v) && !float.IsNaN(pick(v)))
                    segment.Add(Num(X(d)) + "," + Num(Y(pick(v))));
                else if (segment.Count > 0) Flush();
            }
            // Flushes the segment still open after the last day.
            Flush();
            // Writes and empties the current segment.
            void Flush()
            {
                // A lone point becomes a circle, since a one-point polyline draws nothing; its
                // coordinates are read back from the "x,y" string.
                if (segment.Count == 1)
                    sb.Append($@"<circle cx=""{segment[0].Split(',')[0]}"" cy=""{segment[0].Split(',')[1]}"" r=""2"" fill=""{color}""/>");
                else if (segment.Count > 1)
                    sb.Append($@"<polyline points=""{string.Join(" ", segment)}"" fill=""none"" stroke=""{color}"" stroke-width=""{Num(width)}"" stroke-linejoin=""round""/>");
                // Clearing lets the next run of days start a new segment.
                segment.Clear();
            }
        }
        Line(v => v.Avg, "#0891b2", 1.6);   // media: sotto
        Line(v => v.Max, "#7c3aed", 2.0);   // massima: sopra
        // Legend in the top right corner; it names the red threshold only.
        sb.Append($@"<text x=""{Num(W - right)}"" y=""{Num(12)}"" text-anchor=""end"" fill=""#6b7280""><tspan fill=""#7c3aed"">■</tspan> massima del giorno  <tspan fill=""#0891b2"">■</tspan> media  <tspan fill=""#dc2626"">- -</tspan> {Num(HealthLimits.CpuRed)} °C</text>");
        sb.Append("</svg>");
        // The returned SVG is placed directly into the page, without encoding.
        return sb.ToString();
    }

    /// <summary>Situazione attuale del PC: una riga per area (nome, valore HTML, livello).</summary>
    private static IEnumerable<(string Name, string Value, string Level)> CurrentState(HealthReport r, HealthStatus status, TimeZoneInfo tz)
    {
        // Disk names are encoded here because the joined value goes into the page without
        // encoding.
        var dischi = r.Disks.Select(d =>
        {
            // Any health value other than the three known ones reads as unavailable.
            var stato = d.Health switch
            {
                "ok" => "in buona salute",
                "attenzione" => "da controllare",
                "guasto" => "guasto",
                _ => "stato non disponibile",
            };
            var vita = d.LifePct is { } life ? $", vita residua {life:0}%" : "";
            return $"{Enc(d.Name)} ({d.SizeGb:0} GB): {stato}{vita}";
        });
        // Shows a dash when there are no disks. The level comes from current problems whose codes
        // start with "disco-" or "errori-disco".
        yield return ("Dischi", r.Disks.Count == 0 ? "—" : string.Join("<br>", dischi), GroupStatus(["disco-", "errori-disco"], status));

        // Only volumes of 20 GB or more, as in Advice. 45 GB free of 237 GB shows as 19%. With no
        // such volume the value is empty.
        var volumi = r.Volumes.Where(v => v.TotalGb >= 20)
            .Select(v => $"{Enc(v.Letter)}: liberi {v.FreeGb:0} GB su {v.TotalGb:0} ({100 * v.FreeGb / v.TotalGb:0}%)");
        // The row is still emitted when no volume qualifies.
        yield return ("Spazio libero", string.Join("<br>", volumi), GroupStatus(["spazio-"], status));

        var s = r.Security;
        // The antivirus reads as "non attivo" when either AvEnabled or RealTime is explicitly
        // false; null counts as active.
        var antivirus = s.Antivirus is not null
            ? Enc(s.Antivirus) + ": "
                + (s.AvEnabled == false || s.RealTime == false ? "non attivo" : "attivo")
                + (s.SignatureAt is { } firme ? ", aggiornato il " + FormatDay(firme, tz) : "")
                + (s.ActiveThreats > 0 ? $", {s.ActiveThreats} minacce da risolvere" : ", nessuna minaccia")
            : "nessun antivirus trovato";
        // The level combines antivirus, threat and firewall problem codes.
        yield return ("Antivirus", antivirus, GroupStatus(["antivirus", "minacce", "firewall"], status));

        // The date of the last installed update is shown in the local zone.
        var aggiornamenti = r.Updates.LastInstalled is { } ultimo
            ? "ultimo aggiornamento installato il " + FormatDay(ultimo, tz)
            : "data dell'ultimo aggiornamento non disponibile";
        // A pending reboot is appended to whichever date text was chosen.
        if (r.Updates.RebootPending)
            aggiornamenti += ", serve un riavvio per completarlo";
        // Reboot problems colour this row too.
        yield return ("Aggiornamenti di Windows", aggiornamenti, GroupStatus(["aggiornamenti", "riavvio"], status));

        // Joins OS name and version, skipping blank parts, then encodes the result.
        var windows = Enc(string.Join(" ", new[] { r.Pc.Os, r.Pc.OsVersion }.Where(x => !string.IsNullOrWhiteSpace(x))));
        // Reuses the text of the current support problem, if any.
        var supporto = status.Problemi.FirstOrDefault(p => p.Codice == "windows-supporto");
        if (supporto is not null)
            windows += "<br>" + Enc(supporto.Testo);
        // Only an explicit false adds "non attivato".
        if (r.Pc.Activated == false)
            windows += "<br>non attivato";
        yield return ("Windows", windows, GroupStatus(["windows-supporto", "attivazione"], status));

        var b = r.Backup;
        // Three cases: no source, a source with no successful backup, or a source with the date of
        // the last successful backup.
        var backup = b.Source is not null
            ? (b.LastOk is { } ok
                ? Enc(b.Source) + ": ultimo backup riuscito il " + FormatDay(ok, tz)
                : Enc(b.Source) + ": nessun backup riuscito")
            : "nessun backup trovato";
        // Rows come out in a fixed order because this is an iterator.
        yield return ("Backup", backup, GroupStatus(["backup"], status));

        // The battery row appears only when a capacity is known.
        if (r.Battery?.CapacityPct is { } cap)
            yield return ("Batteria", $"tiene il {cap}% della carica originale", GroupStatus(["batteria"], status));
    }

    /// <summary>HTML-encode che tratta null come stringa vuota.</summary>
    internal static string Enc(string? s) => WebUtility.HtmlEncode(s ?? "");
    /// <summary>
    /// A null value renders as a dash; otherwise the result is the local date as dd/MM/yyyy.
    /// </summary>
    internal static string FormatDay(DateTimeOffset? t, TimeZoneInfo tz) => t is { } v ? TimeZoneInfo.ConvertTime(v, tz).ToString("dd/MM/yyyy", It) : "—";
    /// <summary>
    /// Uses the invariant culture so SVG numbers use a decimal point. "0.#" keeps at most one
    /// decimal: 21.27 becomes "21.3" and 79.04 becomes "79".
    /// </summary>
    internal static string Num(double v) => v.ToString("0.#", CultureInfo.InvariantCulture);

    // Problemi legati a eventi puntuali (schermate blu, errori disco, spegnimenti):
    // nel riepilogo del cliente mostriamo solo il giorno, non il periodo.
    private static readonly HashSet<string> WindowCodes = ["schermate-blu", "errori-disco", "spegnimenti"];
    /// <summary>
    /// Returns the CSS level for a group of problem codes.
    /// </summary>
    private static string GroupStatus(string[] prefixes, HealthStatus status)
    {
        // Codes are matched by ordinal prefix, so "backup" also matches any code that begins with
        // it.
        var probs = status.Problemi.Where(p => prefixes.Any(x => p.Codice.StartsWith(x, StringComparison.Ordinal))).ToList();
        // Rosso if any matching problem is rosso, giallo if any match at all, verde otherwise.
        return probs.Any(p => p.Livello == "rosso") ? "rosso"
            : probs.Count > 0 ? "giallo" : "verde";
    }
}
