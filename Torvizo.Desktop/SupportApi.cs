/*
 * Wraps a remote support service: customer calls go to the "helper-richiesta" function and
 * technician calls to "helper-tecnico", each as a JSON POST with an "azione" field. Every public
 * method goes through PostAsync, which serializes the body with shared options and attaches the
 * technician key only on technician calls. It also turns network failures and error statuses into
 * SupportApiException with an Italian message. Callers keep the id and token returned on creation
 * and pass them to the later status, link and cancel calls.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Torvizo.Desktop;

/// <summary>
/// Collegamento alla centrale di assistenza (Supabase). Il computer del cliente NON
/// tiene mai la chiave di servizio: passa solo i dati della stazione e il codice che
/// riceve al momento della richiesta. La chiave del tecnico viene aggiunta solo nelle
/// operazioni da tecnico, quando viene fornita.
/// </summary>
public sealed class SupportApi
{
    public const string DefaultBaseUrl = "https://helper-project.supabase.example/functions/v1/";

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, so Stato binds to "stato".
    /// Null fields are left out of request bodies, and numbers sent as strings, such as "id":"42",
    /// still read as 42.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        NumberHandling = JsonNumberHandling.AllowReadingFromString
    };

    public record Created(long Id, string Token);
    public record Status(string Stato, DateTimeOffset? Appuntamento);
    public record Request(long Id, DateTimeOffset Creata,
        [property: JsonPropertyName("device_id")] string DeviceId,
        string Nome, string Computer, string Messaggio, string Preferenza, string Email, string Stato,
        DateTimeOffset? Appuntamento, [property: JsonPropertyName("nota_tecnico")] string NotaTecnico,
        string Priorita = null);
    private record RequestList(List<Request> Richieste);
    public record Scheduled(bool Ok, [property: JsonPropertyName("email_cliente")] bool EmailCliente);

    private readonly HttpClient _http;
    private readonly string _technicianToken;

    public SupportApi(string baseUrl, string technicianToken)
    {
        // The base address always ends in exactly one slash, because TrimEnd removes every
        // trailing one before a single slash is added: "…/v1" and "…/v1//" both become "…/v1/", so
        // "helper-tecnico" resolves under it instead of replacing the last segment. The 20-second
        // timeout surfaces in PostAsync as TaskCanceledException.
        _http = new HttpClient
        {
            BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(20)
        };
        _technicianToken = technicianToken;
    }

    /// <summary>
    /// A null or empty key means customer mode.
    /// </summary>
    public bool IsTechnician => !string.IsNullOrEmpty(_technicianToken);

    /// <summary>Crea una richiesta di assistenza. Il computer è quello del cliente.</summary>
    public async Task<Created> CreateAsync(string name, string message, string preference, string email, string deviceId)
        => await PostAsync<Created>("helper-richiesta", new
        {
            azione = "crea",
            nome = name,
            messaggio = message,
            preferenza = preference,
            email,
            computer = Environment.MachineName,
            device_id = deviceId
        }) ?? throw new SupportApiException("Risposta non valida dal servizio.");

    /// <summary>Controlla lo stato di una richiesta.</summary>
    public Task<Status> GetStatusAsync(long id, string token)
        => PostAsync<Status>("helper-richiesta", new { azione = "stato", id, token });

    /// <summary>Compila/aggiorna il legame con la stazione su un ticket esistente.</summary>
    public Task LinkDeviceAsync(long id, string token, string deviceId)
        => PostAsync<JsonElement>("helper-richiesta", new { azione = "collega", id, token, device_id = deviceId });

    /// <summary>Il cliente annulla la propria richiesta.</summary>
    public Task CancelAsync(long id, string token)
        => PostAsync<JsonElement>("helper-richiesta", new { azione = "annulla", id, token });

    /// <summary>Elenco delle richieste ancora aperte. Richiede la chiave del tecnico.</summary>
    public async Task<List<Request>> ListAsync()
        => (await PostAsync<RequestList>("helper-tecnico", new { azione = "elenco" }))?.Richieste ?? [];

    /// <summary>
    /// Sends the appointment in round-trip "o" format so its offset is kept; the reply says whether
    /// the customer email was sent.
    /// </summary>
    public Task<Scheduled> ScheduleAsync(long id, DateTimeOffset when, string note)
        => PostAsync<Scheduled>("helper-tecnico", new
        {
            azione = "programma",
            id,
            appuntamento = when.ToString("o"),
            nota = note
        });

    /// <summary>
    /// The reply body is read and discarded, so only a non-success status, raised as
    /// SupportApiException, matters here.
    /// </summary>
    public Task CloseAsync(long id) => PostAsync<JsonElement>("helper-tecnico", new { azione = "chiudi", id });
    public Task ReopenAsync(long id) => PostAsync<JsonElement>("helper-tecnico", new { azione = "riapri", id });

    private async Task<T> PostAsync<T>(string function, object body)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, function)
        {
            Content = JsonContent.Create(body, options: Json)
        };
        // Customer calls never carry the key, even when one was configured.
        if (function == "helper-tecnico" && _technicianToken != null) request.Headers.Add("x-helper-token", _technicianToken);

        HttpResponseMessage response;
        // Covers both an unreachable host and the client timeout, which HttpClient reports as a
        // cancellation.
        try { response = await _http.SendAsync(request); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        { throw new SupportApiException("Nessuna connessione a internet o servizio non raggiungibile.", ex); }

        using (response)
        {
            if (response.IsSuccessStatusCode)
                return await response.Content.ReadFromJsonAsync<T>(Json);
            // Known statuses get specific messages; any other status, such as 503, gets the
            // generic text ending in "(503)".
            var text = response.StatusCode switch
            {
                System.Net.HttpStatusCode.BadRequest => "Dati non validi: controlla nome ed email.",
                System.Net.HttpStatusCode.Unauthorized => "Chiave del tecnico non valida.",
                System.Net.HttpStatusCode.NotFound => "Richiesta non trovata.",
                (System.Net.HttpStatusCode)429 => "Troppe richieste in poco tempo. Riprova più tardi.",
                _ => $"Il servizio ha risposto con un errore ({(int)response.StatusCode})."
            };
            throw new SupportApiException(text);
        }
    }
}

/// <summary>
/// Carries the message shown to the user; network failures keep the original exception as inner.
/// </summary>
public sealed class SupportApiException(string message, Exception inner = null) : Exception(message, inner);
