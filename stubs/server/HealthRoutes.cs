// Stand-in for the maker's server (not in this repository): the health API at a health ticket's Url, with the
// routes that the desktop program's HealthApi calls. Reports, settings, commands and their results are kept in
// memory; packages and analyses in the run's temporary folder.
using System.Security.Cryptography;
using Torvizo.Shared;

namespace Torvizo.ServerStub;

public sealed class HealthStore(string folder)
{
    public sealed class Pc
    {
        public HealthSettings? Settings;
        public string Computer = "";
        public HealthReport? Latest;
        public DateTimeOffset? LastAt;
        public List<HealthPoint> Points = [];
        public List<ProblemEvent> Problems = [];
        public List<CommandEntry> Commands = [];
    }

    public readonly object Gate = new();
    public Dictionary<string, Pc> Pcs { get; } = [];
    public string Packages { get; } = Directory.CreateDirectory(Path.Combine(folder, "pacchetti")).FullName;
    public string Analyses { get; } = Directory.CreateDirectory(Path.Combine(folder, "analisi")).FullName;

    public Pc Get(string id) => Pcs.TryGetValue(id, out var pc) ? pc : Pcs[id] = new Pc();

    /// <summary>The problems that a report shows, and how long the PC has been silent.</summary>
    public static List<HealthProblem> ProblemsOf(Pc pc)
    {
        List<HealthProblem> list = [];
        // GiorniSpento 0: mai.
        if (pc.LastAt is { } last && (pc.Settings?.GiorniSpento ?? 7) is > 0 and var days && DateTimeOffset.UtcNow - last > TimeSpan.FromDays(days))
            list.Add(new("spento", "giallo", $"Nessun rapporto da {(int)(DateTimeOffset.UtcNow - last).TotalDays} giorni."));
        var r = pc.Latest;
        if (r?.Temps?.CpuMax is float cpu && cpu >= HealthLimits.CpuYellow)
            list.Add(new("cpu-calda", cpu >= HealthLimits.CpuRed ? "rosso" : "giallo", $"Processore caldo: fino a {cpu:0} °C."));
        foreach (var d in r?.Disks ?? [])
            if (d.PredictFailure == true)
                list.Add(new("disco-" + d.Name, "rosso", $"Il disco {d.Name} segnala un guasto in arrivo."));
        foreach (var v in r?.Volumes ?? [])
            if (v.TotalGb > 0 && v.FreeGb / v.TotalGb < 0.1)
                list.Add(new("spazio-" + v.Letter, "giallo", $"Poco spazio libero su {v.Letter}: {v.FreeGb:0.#} GB."));
        return list;
    }

    public static HealthStatus Status(string id, Pc pc)
    {
        var problems = ProblemsOf(pc);
        var level = pc.LastAt is null ? "grigio"
            : problems.Any(p => p.Livello == "rosso") ? "rosso" : problems.Count > 0 ? "giallo" : "verde";
        return new HealthStatus(id, pc.Settings ?? new HealthSettings(""), level, problems, pc.LastAt, pc.Computer);
    }

    /// <summary>Keeps the report and the problem log: new problems open an event, gone ones close theirs.</summary>
    public void Store(Pc pc, HealthReport report)
    {
        pc.Points.Add(new HealthPoint(report.At, report.Temps?.CpuMax, report.Temps?.CpuAvg, report.Temps?.GpuMax,
            report.Temps?.CpuLoadAvg, report.Temps?.RamPctAvg,
            // Lo storico del disco è in percentuale di spazio libero, come il grafico della scheda del PC.
            (report.Volumes ?? []).Where(v => v.TotalGb > 0).GroupBy(v => v.Letter)
                .ToDictionary(g => g.Key, g => Math.Round(100 * g.First().FreeGb / g.First().TotalGb, 1)),
            report.Temps?.CpuMaxAt, report.Temps?.GpuMaxAt));
        if (pc.LastAt is { } last && report.At < last) return; // un rapporto della coda, più vecchio
        pc.Latest = report;
        pc.LastAt = report.At;
        if (report.Pc?.Computer is { Length: > 0 } name) pc.Computer = name;
        var now = DateTimeOffset.UtcNow;
        var current = ProblemsOf(pc);
        for (var i = 0; i < pc.Problems.Count; i++)
            if (pc.Problems[i].Al is null && current.All(p => p.Codice != pc.Problems[i].Codice))
                pc.Problems[i] = pc.Problems[i] with { Al = now };
        foreach (var p in current.Where(p => pc.Problems.All(e => e.Al is not null || e.Codice != p.Codice)))
            pc.Problems.Add(new ProblemEvent(p.Codice, p.Livello, p.Testo, now, null, null));
    }
}

public static class HealthRoutes
{
    public static void Map(RouteGroupBuilder g)
    {
        // Tecnico ovunque; il PC solo sulle sue strade. Null: permesso concesso.
        static IResult? Deny(HttpRequest request, Tickets tickets, string? deviceId, bool device)
        {
            if (deviceId is not null && !HealthLimits.ValidDeviceId(deviceId)) return Results.Text("ID non valido.", statusCode: 400);
            var scope = tickets.Scope(request);
            if (scope is null) return Results.Text("Permesso non valido o scaduto.", statusCode: 401);
            if (scope == HealthLimits.TechnicianScope) return null;
            var ok = device && (deviceId is null ? scope.StartsWith("pc/") : scope == HealthLimits.DeviceScope(deviceId));
            return ok ? null : Results.Text("Permesso non sufficiente.", statusCode: 403);
        }

        g.MapGet("/pc/{id}/attivo", (HttpRequest q, Tickets t, HealthStore s, string id) =>
        {
            if (Deny(q, t, id, true) is { } no) return no;
            lock (s.Gate) return Results.Ok(new { attivo = s.Pcs.TryGetValue(id, out var pc) && pc.Settings is { Attivo: true } });
        });

        g.MapPut("/pc/{id}/rapporto", async (HttpRequest q, Tickets t, HealthStore s, string id) =>
        {
            if (Deny(q, t, id, true) is { } no) return no;
            if (q.ContentLength > HealthLimits.MaxReportBytes) return Results.StatusCode(413);
            var report = await q.ReadFromJsonAsync<HealthReport>();
            if (report is null) return Results.BadRequest();
            lock (s.Gate)
            {
                var active = s.Pcs.TryGetValue(id, out var pc) && pc.Settings is { Attivo: true };
                if (active) s.Store(pc!, report);
                return Results.Ok(new { attivo = active, salvato = active });
            }
        });

        g.MapGet("/pc/{id}/comandi", (HttpRequest q, Tickets t, HealthStore s, string id) =>
        {
            if (Deny(q, t, id, true) is { } no) return no;
            lock (s.Gate)
                return Results.Ok(s.Pcs.TryGetValue(id, out var pc)
                    ? pc.Commands.Where(c => c.Esito is null && c.Comando.ExpiresAt > DateTimeOffset.UtcNow).Select(c => c.Comando).ToList()
                    : []);
        });

        g.MapPut("/pc/{id}/esiti/{cid}", async (HttpRequest q, Tickets t, HealthStore s, string id, string cid) =>
        {
            if (Deny(q, t, id, true) is { } no) return no;
            var result = await q.ReadFromJsonAsync<CommandResult>();
            if (result is null || result.Id != cid) return Results.BadRequest();
            lock (s.Gate)
            {
                var list = s.Pcs.TryGetValue(id, out var pc) ? pc.Commands : [];
                var i = list.FindIndex(c => c.Comando.Id == cid);
                if (i < 0) return Results.Text("Comando sconosciuto.", statusCode: 404);
                list[i] = list[i] with { Esito = result };
                return Results.Ok();
            }
        });

        g.MapPut("/pc/{id}/comandi/{cid}", async (HttpRequest q, Tickets t, HealthStore s, string id, string cid) =>
        {
            if (Deny(q, t, id, false) is { } no) return no;
            var queued = await q.ReadFromJsonAsync<QueuedCommand>();
            if (queued is null || queued.Comando.Id != cid || queued.Comando.DeviceId != id) return Results.Text("Comando non valido.", statusCode: 400);
            lock (s.Gate)
            {
                var pc = s.Get(id);
                pc.Commands.RemoveAll(c => c.Comando.Id == cid);
                pc.Commands.Add(new CommandEntry(queued.Comando, queued.Descrizione, null));
            }
            return Results.Ok();
        });

        g.MapDelete("/pc/{id}/comandi/{cid}", (HttpRequest q, Tickets t, HealthStore s, string id, string cid) =>
        {
            if (Deny(q, t, id, false) is { } no) return no;
            lock (s.Gate)
                return s.Pcs.TryGetValue(id, out var pc) && pc.Commands.RemoveAll(c => c.Comando.Id == cid && c.Esito is null) > 0
                    ? Results.Ok() : Results.Text("Nessun comando in attesa con questo codice.", statusCode: 404);
        });

        g.MapGet("/pc/{id}/registro", (HttpRequest q, Tickets t, HealthStore s, string id, string? tutti) =>
        {
            if (Deny(q, t, id, false) is { } no) return no;
            var since = tutti == "1" ? DateTimeOffset.MinValue : DateTimeOffset.UtcNow.AddDays(-30);
            lock (s.Gate)
                return Results.Ok(s.Pcs.TryGetValue(id, out var pc)
                    ? pc.Commands.Where(c => c.Comando.CreatedAt >= since).OrderByDescending(c => c.Comando.CreatedAt).ToList()
                    : []);
        });

        g.MapPut("/pacchetti/{sha}", async (HttpRequest q, Tickets t, HealthStore s, string sha) =>
        {
            if (Deny(q, t, null, false) is { } no) return no;
            if (sha.Length != 64 || !sha.All(char.IsAsciiHexDigitLower)) return Results.Text("Nome del pacchetto non valido.", statusCode: 400);
            var temp = Path.Combine(s.Packages, sha + ".part");
            await using (var file = File.Create(temp)) await q.Body.CopyToAsync(file);
            await using (var file = File.OpenRead(temp))
                if (Convert.ToHexStringLower(await SHA256.HashDataAsync(file)) != sha)
                {
                    File.Delete(temp);
                    return Results.Text("Il contenuto non corrisponde al nome.", statusCode: 400);
                }
            File.Move(temp, Path.Combine(s.Packages, sha), true);
            return Results.Ok();
        });

        g.MapGet("/pacchetti/{sha}", (HttpRequest q, Tickets t, HealthStore s, string sha) =>
        {
            if (Deny(q, t, null, true) is { } no) return no;
            var path = Path.Combine(s.Packages, sha);
            return sha.All(char.IsAsciiHexDigitLower) && File.Exists(path) ? Results.File(path, "application/octet-stream") : Results.NotFound();
        });

        g.MapPut("/pc/{id}/analisi/{cid}", async (HttpRequest q, Tickets t, HealthStore s, string id, string cid) =>
        {
            if (Deny(q, t, id, true) is { } no) return no;
            if (!cid.All(char.IsAsciiLetterOrDigit)) return Results.BadRequest();
            await using (var file = File.Create(Path.Combine(s.Analyses, $"{id}-{cid}"))) await q.Body.CopyToAsync(file);
            return Results.Ok();
        });

        g.MapGet("/pc/{id}/analisi/{cid}", (HttpRequest q, Tickets t, HealthStore s, string id, string cid) =>
        {
            if (Deny(q, t, id, false) is { } no) return no;
            var path = Path.Combine(s.Analyses, $"{id}-{cid}");
            return cid.All(char.IsAsciiLetterOrDigit) && File.Exists(path) ? Results.File(path, "application/octet-stream") : Results.Text("Analisi non trovata.", statusCode: 404);
        });

        g.MapGet("/elenco", (HttpRequest q, Tickets t, HealthStore s) =>
        {
            if (Deny(q, t, null, false) is { } no) return no;
            lock (s.Gate)
                return Results.Ok(s.Pcs.Where(p => p.Value.Settings is not null).Select(p => HealthStore.Status(p.Key, p.Value)).ToList());
        });

        g.MapGet("/pc/{id}/stato", (HttpRequest q, Tickets t, HealthStore s, string id) =>
        {
            if (Deny(q, t, id, false) is { } no) return no;
            lock (s.Gate)
                return s.Pcs.TryGetValue(id, out var pc) && pc.Settings is not null ? Results.Ok(HealthStore.Status(id, pc)) : Results.Text("PC non in cura.", statusCode: 404);
        });

        g.MapGet("/pc/{id}/ultimo", (HttpRequest q, Tickets t, HealthStore s, string id) =>
        {
            if (Deny(q, t, id, false) is { } no) return no;
            lock (s.Gate)
                return s.Pcs.TryGetValue(id, out var pc) && pc.Latest is not null ? Results.Ok(pc.Latest) : Results.Text("Nessun rapporto.", statusCode: 404);
        });

        g.MapGet("/pc/{id}/storico", (HttpRequest q, Tickets t, HealthStore s, string id, int? giorni) =>
        {
            if (Deny(q, t, id, false) is { } no) return no;
            var since = DateTimeOffset.UtcNow.AddDays(-(giorni ?? 30));
            lock (s.Gate)
                return Results.Ok(s.Pcs.TryGetValue(id, out var pc) ? pc.Points.Where(p => p.T >= since).OrderBy(p => p.T).ToList() : []);
        });

        g.MapGet("/pc/{id}/problemi", (HttpRequest q, Tickets t, HealthStore s, string id) =>
        {
            if (Deny(q, t, id, false) is { } no) return no;
            lock (s.Gate)
                return Results.Ok(s.Pcs.TryGetValue(id, out var pc) ? pc.Problems.OrderByDescending(p => p.Dal).ToList() : []);
        });

        g.MapDelete("/pc/{id}", (HttpRequest q, Tickets t, HealthStore s, string id) =>
        {
            if (Deny(q, t, id, false) is { } no) return no;
            lock (s.Gate) s.Pcs.Remove(id);
            return Results.Ok();
        });

        g.MapPut("/pc/{id}/impostazioni", async (HttpRequest q, Tickets t, HealthStore s, string id) =>
        {
            if (Deny(q, t, id, false) is { } no) return no;
            var settings = await q.ReadFromJsonAsync<HealthSettings>();
            if (settings is null || string.IsNullOrWhiteSpace(settings.Cliente)) return Results.Text("Manca il cliente.", statusCode: 400);
            lock (s.Gate) s.Get(id).Settings = settings;
            return Results.Ok();
        });

        g.MapPost("/prova-avvisi", (HttpRequest q, Tickets t) =>
            Deny(q, t, null, false) ?? Results.Text("Server di prova: nessun canale di avviso configurato, niente è stato inviato."));
    }
}
