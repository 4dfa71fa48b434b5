using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using Torvizo.Shared;

namespace Torvizo.Desktop;

/// <summary>
/// Dati locali della Cura del PC nelle sessioni non presidiate: il
/// permesso di questa macchina, e una coda limitata dei rapporti non inviati
/// (fuori linea): alla ripresa si consegnano in ordine.
/// </summary>
internal static class HealthStorage
{
    private const int MaxQueued = 200;

    public static string Folder => Path.Combine(UnattendedConfig.Folder, "salute");
    private static string TicketPath => Path.Combine(Folder, "permesso.json");
    private static string QueueFolder => Path.Combine(Folder, "coda");

    /// <summary>
    /// Crea la cartella della salute.
    /// </summary>
    public static void EnsureFolder()
    {
        var access = new DirectorySecurity();
        // Inheritance from the parent is cut, so only SYSTEM and Administrators get access, and
        // files created inside inherit that.
        access.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        foreach (var account in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
        {
            access.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(account, null),
                FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
        }

        var folder = new DirectoryInfo(Folder);
        // The access rules are applied only at creation. An existing folder keeps the rules it
        // has.
        if (!folder.Exists)
        {
            folder.Create(access);
        }
        // La coda sta sotto e ne eredita i permessi.
        Directory.CreateDirectory(QueueFolder);
    }

    /// <summary>
    /// Unless both conditions hold, loading returns null and saving and queuing do nothing.
    /// </summary>
    private static bool CanStore => UnattendedConfig.IsRunningAsSystem && UnattendedConfig.FolderIsSafe();

    /// <summary>
    /// Il permesso di questa macchina, o <c>null</c> se non c'è.
    /// </summary>
    public static HealthTicket? LoadTicket()
    {
        try
        {
            return CanStore && File.Exists(TicketPath)
                ? JsonSerializer.Deserialize<HealthTicket>(File.ReadAllText(TicketPath))
                : null;
        }
        catch
        {
            return null;
        }
    }

    public static void SaveTicket(HealthTicket ticket)
    {
        try
        {
            if (!CanStore)
            {
                return;
            }
            EnsureFolder();
            File.WriteAllText(TicketPath, JsonSerializer.Serialize(ticket));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Mette da parte un rapporto non inviato, in ordine temporale; oltre il limite si scartano i più vecchi.
    /// Per risparmiare spazio non si conservano le liste dei programmi installati.
    /// </summary>
    public static void Enqueue(HealthReport report)
    {
        try
        {
            if (!CanStore)
            {
                return;
            }
            EnsureFolder();
            // D20 pads the ticks to 20 digits, more than a long ever needs, so alphabetical order
            // matches time order. A second report with the same UtcTicks overwrites the first.
            File.WriteAllText(Path.Combine(QueueFolder, $"{report.At.UtcTicks:D20}.json"),
                JsonSerializer.Serialize(report with { Programs = null }));
            // The newest come first, so with 201 files only the oldest is deleted.
            foreach (var excess in Directory.GetFiles(QueueFolder, "*.json").OrderDescending().Skip(MaxQueued).ToArray())
            {
                File.Delete(excess);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// I rapporti non inviati, dal più vecchio: il nome del file è il suo tempo, così l'ordine alfabetico fa fede
    /// sull'ordine di invio.
    /// </summary>
    public static IEnumerable<(string File, HealthReport Report)> Queued()
    {
        if (!CanStore || !Directory.Exists(QueueFolder))
        {
            yield break;
        }
        foreach (var file in Directory.GetFiles(QueueFolder, "*.json").Order())
        {
            HealthReport? report = null;
            try
            {
                report = JsonSerializer.Deserialize<HealthReport>(File.ReadAllText(file));
            }
            catch
            {
            }
            // An unreadable or "null" file is deleted so it cannot hold up the queue on every
            // pass.
            if (report is null)
            {
                try
                {
                    File.Delete(file);
                }
                catch
                {
                }
                continue;
            }
            // The file path is returned with each report so the caller can delete it once it is
            // sent. Files are read lazily, one per step of the loop.
            yield return (file, report);
        }
    }

    public static void ClearQueue()
    {
        try
        {
            // Unlike the other members, this does not check CanStore.
            if (Directory.Exists(QueueFolder))
            {
                foreach (var file in Directory.GetFiles(QueueFolder, "*.json"))
                {
                    File.Delete(file);
                }
            }
        }
        catch
        {
        }
    }
}
