using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace Torvizo.Desktop;

/// <summary>
/// Il canale tra l'app dell'utente e il servizio: una riga JSON di richiesta ({"comando": ...}),
/// una riga JSON di risposta con lo stato del servizio. Contiene anche il lato del servizio.
/// </summary>
internal static class AgentPipeClient
{
    /// <summary>Il nome del canale; i test ne usano uno loro (per l'agente che il servizio avvia, con TORVIZO_CANALE).</summary>
    internal static string PipeName { get; set; } = Environment.GetEnvironmentVariable("TORVIZO_CANALE") ?? "TorvizoHelper.Servizio";

    /// <summary>
    /// Lo stato che il servizio dà all'app; Errore dice perché un comando non è andato. Solo
    /// all'agente, quando apre una sessione: Sessione, Spettatore, Chiave e Indirizzo del server.
    /// </summary>
    public sealed record AgentStatus(bool Ok, string? Id = null, bool Assistenza = false, string? Tecnico = null,
        bool Richiesta = false, DateTimeOffset? Appuntamento = null, bool Server = false, string? Errore = null,
        string? Sessione = null, string? Spettatore = null, string? Chiave = null, string? Indirizzo = null);

    /// <summary>Lo stato del servizio, o null se non risponde.</summary>
    public static Task<AgentStatus?> StatusAsync() => SendAsync(new { comando = "stato" }, TimeSpan.FromSeconds(3));

    /// <summary>Manda una richiesta al servizio: null se non risponde entro il tempo dato.</summary>
    public static async Task<AgentStatus?> SendAsync(object request, TimeSpan timeout)
    {
        try
        {
            using var cancel = new CancellationTokenSource(timeout);
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            // Il collegamento dura poco se il servizio c'è: senza servizio si smette presto.
            await pipe.ConnectAsync((int)Math.Min(timeout.TotalMilliseconds, 1000), cancel.Token);
            var writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true };
            await writer.WriteLineAsync(JsonSerializer.Serialize(request));
            var line = await new StreamReader(pipe, Encoding.UTF8).ReadLineAsync().WaitAsync(cancel.Token);
            return line is null ? null : JsonSerializer.Deserialize<AgentStatus>(line);
        }
        catch { return null; }
    }

    /// <summary>
    /// Il lato del servizio: risponde a ogni app che si collega finché non si ferma. Gli utenti
    /// del PC possono scrivere sul canale, che però appartiene a SISTEMA. A chi risponde passa
    /// anche un'attività che finisce quando l'app chiude il collegamento.
    /// </summary>
    public static async Task ServeAsync(Func<JsonElement, Task, Task<AgentStatus>> answer, CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            NamedPipeServerStream pipe;
            try { pipe = NewPipe(); }
            catch (IOException) { await Task.Delay(1000, stop); continue; }
            // Mono non ferma l'attesa col token: WaitAsync sì.
            try { await pipe.WaitForConnectionAsync(stop).WaitAsync(stop); }
            catch { pipe.Dispose(); throw; }
            _ = AnswerAsync(pipe, answer);
        }
    }

    private static NamedPipeServerStream NewPipe()
    {
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        try
        {
            return new NamedPipeServerStream(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
        }
        catch (PlatformNotSupportedException)
        {
            // Mono su Linux non ha i permessi di Windows sui canali.
            return new NamedPipeServerStream(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        }
    }

    private static async Task AnswerAsync(NamedPipeServerStream pipe, Func<JsonElement, Task, Task<AgentStatus>> answer)
    {
        using (pipe)
        {
            try
            {
                var reader = new StreamReader(pipe, Encoding.UTF8);
                var line = await reader.ReadLineAsync();
                if (line is null) return;
                // L'app non scrive altro: la lettura finisce quando chiude (o muore).
                var closed = reader.ReadLineAsync();
                AgentStatus status;
                try
                {
                    using var request = JsonDocument.Parse(line);
                    status = await answer(request.RootElement.Clone(), closed);
                }
                catch (Exception ex) { status = new AgentStatus(false, Errore: ex.Message); }
                var writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true };
                await writer.WriteLineAsync(JsonSerializer.Serialize(status));
                // Si chiude quando l'app ha letto e chiuso: prima, la risposta andrebbe persa.
                await closed;
            }
            catch { } // l'app se n'è andata
        }
    }
}
