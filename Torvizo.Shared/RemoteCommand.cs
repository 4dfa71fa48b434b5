namespace Torvizo.Shared;

// Comando inviato dal server all'agent, con firma opzionale.
public record RemoteCommand(string Id, string DeviceId, string Kind, Dictionary<string, string> Args,
                            DateTimeOffset CreatedAt, DateTimeOffset ExpiresAt, string? Signature = null);

// Esito che l'agent rimanda al server.
public record CommandResult(string Id, string Stato, DateTimeOffset? Inizio = null,
                            DateTimeOffset? Fine = null, int? Codice = null, string? Output = null);

// Riga dello storico di un dispositivo.
public record CommandEntry(RemoteCommand Comando, string Descrizione, CommandResult? Esito);
