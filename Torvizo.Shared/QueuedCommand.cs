namespace Torvizo.Shared;

/// <summary>Un comando in attesa di essere confermato dalla rete.</summary>
public record QueuedCommand(RemoteCommand Comando, string Descrizione);
