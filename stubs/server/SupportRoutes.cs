// Stand-in for the support service's functions (hosted elsewhere by the maker, not in this repository) that
// the desktop program's SupportApi posts to: helper-richiesta (the customer) and helper-tecnico (the
// technician, with x-helper-token). Requests are kept in memory for the run.
using System.Security.Cryptography;
using System.Text.Json;

namespace Torvizo.ServerStub;

/// <summary>
/// Two POST routes share one dictionary of requests, one id counter and one lock. The customer
/// route creates a request and gets back its id and a random token of 32 hex digits, then must send
/// both to read the state, link a device or cancel. The technician route needs a non-empty
/// configured key in x-helper-token, and then lists the requests that are not closed, oldest first,
/// or schedules, closes and reopens one by id.
/// </summary>
public static class SupportRoutes
{
    private sealed class Request
    {
        public long Id { get; init; }
        public string Token { get; init; } = "";
        public DateTimeOffset Creata { get; init; }
        public string? DeviceId { get; set; }
        public string Nome { get; init; } = "";
        public string? Computer, Messaggio, Preferenza, Email, NotaTecnico;
        public string Stato { get; set; } = "nuova";
        public DateTimeOffset? Appuntamento { get; set; }
    }

    public static void Map(RouteGroupBuilder group, StubSettings settings)
    {
        var gate = new object();
        var requests = new Dictionary<long, Request>();
        long next = 0;

        static string? Text(JsonElement body, string name)
            => body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        static long? Number(JsonElement body, string name)
            => body.TryGetProperty(name, out var v) && v.TryGetInt64(out var n) ? n : null;

        // Il cliente: la richiesta si ritrova con id e token.
        group.MapPost("/helper-richiesta", (JsonElement body) =>
        {
            lock (gate)
            {
                if (Text(body, "azione") == "crea")
                {
                    var name = Text(body, "nome")?.Trim();
                    if (string.IsNullOrEmpty(name) || name.Length > 80) return Results.BadRequest();
                    var created = new Request
                    {
                        Id = ++next, Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)), Creata = DateTimeOffset.UtcNow,
                        Nome = name, Computer = Text(body, "computer"), Messaggio = Text(body, "messaggio"),
                        Preferenza = Text(body, "preferenza"), Email = Text(body, "email"), DeviceId = Text(body, "device_id")
                    };
                    requests[created.Id] = created;
                    return Results.Ok(new { id = created.Id, token = created.Token });
                }
                if (Number(body, "id") is not { } id || !requests.TryGetValue(id, out var r)
                    || !CryptographicOperations.FixedTimeEquals(System.Text.Encoding.UTF8.GetBytes(r.Token), System.Text.Encoding.UTF8.GetBytes(Text(body, "token") ?? "")))
                    return Results.NotFound();
                switch (Text(body, "azione"))
                {
                    case "stato": return Results.Ok(new { stato = r.Stato, appuntamento = r.Appuntamento });
                    case "collega": r.DeviceId = Text(body, "device_id"); return Results.Ok(new { ok = true });
                    case "annulla": r.Stato = "chiusa"; return Results.Ok(new { ok = true });
                    default: return Results.BadRequest();
                }
            }
        });

        // Il tecnico: solo con la sua chiave.
        group.MapPost("/helper-tecnico", (HttpRequest http, JsonElement body) =>
        {
            string? token = http.Headers["x-helper-token"];
            if (string.IsNullOrEmpty(settings.TokenTecnico) || token != settings.TokenTecnico) return Results.Unauthorized();
            lock (gate)
            {
                if (Text(body, "azione") == "elenco")
                    return Results.Ok(new
                    {
                        richieste = requests.Values.Where(r => r.Stato != "chiusa").OrderBy(r => r.Creata).Select(r => new
                        {
                            id = r.Id, creata = r.Creata, device_id = r.DeviceId, nome = r.Nome, computer = r.Computer,
                            messaggio = r.Messaggio, preferenza = r.Preferenza, email = r.Email, stato = r.Stato,
                            appuntamento = r.Appuntamento, nota_tecnico = r.NotaTecnico
                        })
                    });
                if (Number(body, "id") is not { } id || !requests.TryGetValue(id, out var found)) return Results.NotFound();
                switch (Text(body, "azione"))
                {
                    case "programma":
                        if (!DateTimeOffset.TryParse(Text(body, "appuntamento"), out var at)) return Results.BadRequest();
                        found.Appuntamento = at;
                        found.NotaTecnico = Text(body, "nota");
                        found.Stato = "programmata";
                        // Il server di prova non manda email.
                        return Results.Ok(new { ok = true, email_cliente = false });
                    case "chiudi": found.Stato = "chiusa"; return Results.Ok(new { ok = true });
                    case "riapri": found.Stato = "nuova"; return Results.Ok(new { ok = true });
                    default: return Results.BadRequest();
                }
            }
        });
    }
}
