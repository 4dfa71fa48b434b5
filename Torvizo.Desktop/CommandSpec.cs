using Torvizo.Shared;

namespace Torvizo.Desktop;

/// <summary>Il comando scelto nel CommandPicker, da firmare e mettere in coda per uno o più PC.</summary>
internal sealed class CommandSpec(string kind, Dictionary<string, string> args)
{
    /// <summary>Il comando vale una settimana, come dice il CommandPicker.</summary>
    private static readonly TimeSpan Validity = TimeSpan.FromDays(7);

    /// <summary>
    /// Un comando firmato per ogni PC, messo in coda sul server; poi il server avvisa i PC.
    /// Restituisce i problemi, uno per ogni PC a cui il comando non è arrivato.
    /// </summary>
    public async Task<List<string>> SendAsync(HealthApi api, ServerConnection server, IEnumerable<string> deviceIds,
        ECDsa key)
    {
        var problems = new List<string>();
        var queued = new List<string>();
        foreach (var deviceId in deviceIds)
        {
            try
            {
                var now = DateTimeOffset.UtcNow;
                var command = CommandSigning.Sign(new RemoteCommand(Guid.NewGuid().ToString("N"), deviceId, kind,
                    new Dictionary<string, string>(args), now, now + Validity), key);
                await api.QueueCommandAsync(command, CommandKinds.Describe(command));
                queued.Add(deviceId);
            }
            catch (Exception ex)
            {
                problems.Add(MainForm.FormatId(deviceId) + ": " + ex.Message);
            }
        }
        // I PC accesi lo eseguono subito. Se l'avviso non parte, il comando è comunque in coda: i PC lo
        // trovano al loro prossimo controllo.
        if (queued.Count > 0)
        {
            try { await server.NotifyCommandsAsync(queued); }
            catch (Exception) { }
        }
        return problems;
    }
}
