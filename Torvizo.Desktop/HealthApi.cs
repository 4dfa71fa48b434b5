/*
 * Client for a PC health service. Before each request it awaits the ticket delegate for the server
 * address and three signed x-vh headers. It throws HealthApiException when there is no ticket or
 * when the status is not a success. Most calls go through SendAsync, which serialises an optional
 * JSON body and chooses between the one-minute client and the two-hour client. GetAsync adds JSON
 * decoding on top of it. The analysis and package uploads build their requests by hand so a file
 * can be streamed with a declared length, and callers dispose every response with using.
 */
using System.IO;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using Torvizo.Shared;

namespace Torvizo.Desktop;

/// <summary>
/// Client della Cura del PC: ogni chiamata va al server con il permesso di questa macchina.
/// </summary>
internal sealed class HealthApi(Func<Task<HealthTicket?>> ticket)
{
    // HttpClient separati: quello normale ha un tempo d'attesa di un minuto, troppo corto per scaricare un
    // pacchetto da centinaia di megabyte.
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };
    /// <summary>
    /// This client is shared by package and analysis downloads and by the analysis upload. Being
    /// static, its connections are reused across instances and calls.
    /// </summary>
    private static readonly HttpClient Downloads = new() { Timeout = TimeSpan.FromHours(2) };

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object? body = null,
        bool queued = false, CancellationToken cancel = default, bool download = false)
    {
        // The ticket is fetched on every call and never cached here. A null ticket stops the call
        // before any network traffic.
        var active = await ticket().ConfigureAwait(false)
            ?? throw new HealthApiException("Permesso non disponibile (server spento o non configurato).");
        // Trimming avoids a double slash: a base ending in '/' followed by a path starting with
        // '/' would otherwise produce '//'.
        using var request = new HttpRequestMessage(method, active.Url.TrimEnd('/') + path);
        request.Headers.Add("x-vh-scope", active.Scope);
        request.Headers.Add("x-vh-exp", active.Expires.ToString());
        request.Headers.Add("x-vh-sig", active.Signature);
        if (queued)
        {
            // Sintomo del periodo scollegato: va in coda, come il risultato di un comando.
            request.Headers.Add("x-vh-coda", "1");
        }
        if (body is not null)
        {
            // Serialising by the runtime type writes the real object's members; with the static
            // type object the JSON would have none.
            request.Content = JsonContent.Create(body, body.GetType());
        }
        // ResponseHeadersRead returns once the headers arrive, so the body is streamed by the
        // caller. The normal path buffers the whole body within the 60-second limit.
        var response = download
            ? await Downloads.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false)
            : await Http.SendAsync(request, cancel).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // The error body must be read before disposing the response. An empty or blank body
            // falls back to a message such as "Errore 503".
            var text = await response.Content.ReadAsStringAsync(cancel).ConfigureAwait(false);
            response.Dispose();
            // StatusCode is a plain property and can still be read after Dispose.
            throw new HealthApiException(string.IsNullOrWhiteSpace(text) ? $"Errore {(int)response.StatusCode}" : text.Trim(),
                response.StatusCode);
        }
        // The caller owns the response and must dispose it; every caller here does so with using.
        return response;
    }

    private async Task<T?> GetAsync<T>(string path, CancellationToken cancel = default)
    {
        using var response = await SendAsync(HttpMethod.Get, path, cancel: cancel).ConfigureAwait(false);
        // A JSON body of null yields null, which most public methods turn into an empty list or
        // false.
        return await response.Content.ReadFromJsonAsync<T>(cancel).ConfigureAwait(false);
    }

    /// <summary>
    /// Chiede al server se questo PC è in cura.
    /// </summary>
    public async Task<bool> IsActiveAsync(string deviceId, CancellationToken cancel)
        => (await GetAsync<ActiveAnswer>($"/pc/{deviceId}/attivo", cancel).ConfigureAwait(false))?.Attivo ?? false;

    /// <summary>
    /// Il rapporto normale: il server risponde se il PC è in cura e se il rapporto è stato conservato.
    /// </summary>
    public async Task<(bool Active, bool Stored)> SendReportAsync(string deviceId, HealthReport report,
        bool queued, CancellationToken cancel)
    {
        using var response = await SendAsync(HttpMethod.Put, $"/pc/{deviceId}/rapporto", report, queued: queued, cancel: cancel).ConfigureAwait(false);
        // A missing Salvato field takes the record's default of false.
        var answer = await response.Content.ReadFromJsonAsync<ActiveAnswer>(cancel).ConfigureAwait(false);
        // A null answer gives (false, false), so a missing body never counts as active or stored.
        return (answer?.Attivo ?? false, answer?.Salvato ?? false);
    }

    /// <summary>
    /// I comandi in attesa.
    /// </summary>
    public async Task<List<RemoteCommand>> GetCommandsAsync(string deviceId, CancellationToken cancel)
        => await GetAsync<List<RemoteCommand>>($"/pc/{deviceId}/comandi", cancel).ConfigureAwait(false) ?? [];

    public async Task SendResultAsync(string deviceId, CommandResult result, CancellationToken cancel)
    {
        // The response content is ignored; only success matters, and any failure has already
        // thrown inside SendAsync.
        using var response = await SendAsync(HttpMethod.Put, $"/pc/{deviceId}/esiti/{result.Id}", result, cancel: cancel).ConfigureAwait(false);
    }

    /// <summary>
    /// Scarica un pacchetto; oltre <paramref name="maxBytes"/> byte lo scaricamento si interrompe.
    /// </summary>
    public async Task DownloadPackageAsync(string sha256, string path, long maxBytes, CancellationToken cancel)
    {
        // The hash goes into the path exactly as passed, so it must match the lowercase hex name
        // returned by UploadPackageAsync.
        using var response = await SendAsync(HttpMethod.Get, $"/pacchetti/{sha256}", download: true, cancel: cancel).ConfigureAwait(false);
        using var source = await response.Content.ReadAsStreamAsync(cancel).ConfigureAwait(false);
        using var target = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        var buffer = new byte[64 * 1024];
        long total = 0;
        // A read of 0 means end of stream and ends the loop.
        while (await source.ReadAsync(buffer, cancel).ConfigureAwait(false) is { } read and > 0)
        {
            total += read;
            // The limit is checked before writing, so the crossing chunk is never written. For
            // example, with maxBytes 100000 the first 65536-byte chunk is written, the second
            // brings the total to 131072, and the method throws with 65536 bytes already in the
            // file.
            if (total > maxBytes)
            {
                throw new IOException("Il file è più grande del previsto.");
            }
            await target.WriteAsync(buffer.AsMemory(0, read), cancel).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Manda il file senza toccare la memoria: l'analisi di un disco è lunga quanto il disco,
    /// e non si può tenerla intera in RAM.
    /// </summary>
    public async Task UploadAnalysisAsync(string deviceId, string commandId, string path)
    {
        // There is no cancellation token, so only the two-hour timeout of Downloads bounds this
        // upload.
        var active = await ticket().ConfigureAwait(false)
            ?? throw new HealthApiException("Permesso non disponibile.");
        using var stream = File.OpenRead(path);
        using var request = new HttpRequestMessage(HttpMethod.Put, active.Url.TrimEnd('/') + $"/pc/{deviceId}/analisi/{commandId}")
        {
            Content = new StreamContent(stream)
        };
        // The length comes from the file on disk, so the request declares its full size up front.
        request.Content.Headers.ContentLength = stream.Length;
        request.Headers.Add("x-vh-scope", active.Scope);
        request.Headers.Add("x-vh-exp", active.Expires.ToString());
        request.Headers.Add("x-vh-sig", active.Signature);
        // The Downloads client is used for its two-hour timeout, since the one-minute client would
        // cut off a long upload.
        using var response = await Downloads.SendAsync(request).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // The server text is prefixed and not trimmed, unlike the messages built in SendAsync.
            var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            throw new HealthApiException("Analisi non caricata: " + text, response.StatusCode);
        }
    }

    /// <summary>
    /// Scarica il file senza metterlo in memoria: può superare i dieci gigabyte.
    /// </summary>
    public async Task DownloadAnalysisAsync(string deviceId, string commandId, string path)
    {
        using var response = await SendAsync(HttpMethod.Get, $"/pc/{deviceId}/analisi/{commandId}", download: true).ConfigureAwait(false);
        using var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        using var target = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        // The copy has no size limit, unlike DownloadPackageAsync.
        await source.CopyToAsync(target).ConfigureAwait(false);
    }

    public async Task QueueCommandAsync(RemoteCommand command, string description)
    {
        // The body wraps the command together with its description in a QueuedCommand.
        using var response = await SendAsync(HttpMethod.Put, $"/pc/{command.DeviceId}/comandi/{command.Id}",
            new QueuedCommand(command, description)).ConfigureAwait(false);
    }

    public async Task CancelCommandAsync(string deviceId, string commandId)
    {
        using var response = await SendAsync(HttpMethod.Delete, $"/pc/{deviceId}/comandi/{commandId}").ConfigureAwait(false);
    }

    /// <summary>
    /// With all set, the query ?tutti=1 is added to the path.
    /// </summary>
    public async Task<List<CommandEntry>> GetCommandLogAsync(string deviceId, bool all = false)
        => await GetAsync<List<CommandEntry>>($"/pc/{deviceId}/registro" + (all ? "?tutti=1" : "")).ConfigureAwait(false) ?? [];

    /// <summary>
    /// Carica un pacchetto: il nome del file è il suo SHA-256.
    /// </summary>
    public async Task<string> UploadPackageAsync(string path, IProgress<string>? progress = null)
    {
        string sha;
        // The file is opened twice: once to hash it, then again to upload it. The hash is computed
        // before the ticket is requested.
        using (var file = File.OpenRead(path))
        {
            // A 32-byte digest becomes 64 lowercase hex characters, which serve as the package
            // name on the server.
            sha = Convert.ToHexString(await SHA256.HashDataAsync(file)).ToLowerInvariant();
        }
        var active = await ticket().ConfigureAwait(false)
            ?? throw new HealthApiException("Permesso non disponibile (server spento o non configurato).");

        progress?.Report("Caricamento del file...");
        using var stream = File.OpenRead(path);
        using var request = new HttpRequestMessage(HttpMethod.Put, active.Url.TrimEnd('/') + $"/pacchetti/{sha}")
        {
            Content = new StreamContent(stream)
        };
        request.Content.Headers.ContentLength = stream.Length;
        request.Headers.Add("x-vh-scope", active.Scope);
        request.Headers.Add("x-vh-exp", active.Expires.ToString());
        request.Headers.Add("x-vh-sig", active.Signature);
        // Un minuto sarebbe troppo poco per centinaia di megabyte.
        using var upload = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        using var response = await upload.SendAsync(request).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // Unlike SendAsync, the raw body text is used as the message even when it is empty.
            throw new HealthApiException(await response.Content.ReadAsStringAsync().ConfigureAwait(false), response.StatusCode);
        }
        // The returned hash is the name that DownloadPackageAsync expects as its sha256 argument.
        return sha;
    }

    public async Task<List<HealthStatus>> ListAsync()
        => await GetAsync<List<HealthStatus>>("/elenco") ?? [];

    /// <summary>
    /// A null deserialisation result passes straight through to the caller.
    /// </summary>
    public Task<HealthStatus?> GetStatusAsync(string deviceId)
        => GetAsync<HealthStatus>($"/pc/{deviceId}/stato");

    public async Task<HealthReport?> GetLatestAsync(string deviceId)
    {
        // A 404 is turned into null, meaning no report yet; any other error still propagates.
        try
        {
            return await GetAsync<HealthReport>($"/pc/{deviceId}/ultimo").ConfigureAwait(false);
        }
        catch (HealthApiException exception) when (exception.Status == HttpStatusCode.NotFound)
        {
            return null;
        }
    }

    public async Task<List<HealthPoint>> GetHistoryAsync(string deviceId, int days)
        => await GetAsync<List<HealthPoint>>($"/pc/{deviceId}/storico?giorni={days}").ConfigureAwait(false) ?? [];

    public async Task<List<ProblemEvent>> GetProblemLogAsync(string deviceId)
        => await GetAsync<List<ProblemEvent>>($"/pc/{deviceId}/problemi").ConfigureAwait(false) ?? [];

    public async Task RemovePcAsync(string deviceId)
    {
        using var response = await SendAsync(HttpMethod.Delete, $"/pc/{deviceId}").ConfigureAwait(false);
    }

    public async Task SaveSettingsAsync(string deviceId, HealthSettings settings)
    {
        using var response = await SendAsync(HttpMethod.Put, $"/pc/{deviceId}/impostazioni", settings).ConfigureAwait(false);
    }

    /// <summary>
    /// Chiede al server un avviso di prova e restituisce il testo della sua risposta.
    /// </summary>
    public async Task<string> TestAlertAsync()
    {
        using var response = await SendAsync(HttpMethod.Post, "/prova-avvisi").ConfigureAwait(false);
        // The server's reply text is returned exactly as received.
        return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Risposta del rapporto normale: se il PC diventa un PC in cura, e se il rapporto è stato conservato.
    /// </summary>
    private sealed record ActiveAnswer(bool Attivo, bool Salvato = false);

    /// <summary>
    /// Status is null when the ticket was missing and set for every HTTP failure, so callers can
    /// tell the two cases apart, as GetLatestAsync does for 404.
    /// </summary>
    public sealed class HealthApiException(string message, HttpStatusCode? status = null) : Exception(message)
    {
        public HttpStatusCode? Status { get; } = status;
    }
}
