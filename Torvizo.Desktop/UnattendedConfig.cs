using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using Torvizo.Shared;

namespace Torvizo.Desktop;

/// <summary>
/// Il "pacchetto" dell'accesso non presidiato: acceso o spento, la chiave con cui il servizio si
/// registra, l'ID di questo PC e la chiave derivata dalla password (mai la password). Sta in una
/// cartella che raggiungono solo SISTEMA e Amministratori; fuori restano i due file che gli utenti
/// leggono: quello che dice che l'accesso è attivo e l'ID.
/// </summary>
internal sealed class UnattendedConfig
{
    public bool Enabled { get; set; }
    public string? DeviceKey { get; set; }
    public string? Id { get; set; }
    public byte[]? Salt { get; set; }
    public int Iterations { get; set; }
    public byte[]? Key { get; set; }

    /// <summary>La cartella comune del programma; i test la spostano (per l'agente che il servizio avvia, con TORVIZO_CARTELLA).</summary>
    public static string BaseFolder { get; set; } = Environment.GetEnvironmentVariable("TORVIZO_CARTELLA") ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TorvizoHelper");

    public static string Folder => Path.Combine(BaseFolder, "nonpresidiato");
    private static string FilePath => Path.Combine(Folder, "pacchetto.json");
    public static string ActiveFilePath => Path.Combine(BaseFolder, "nonpresidiato-attivo.txt");
    private static string IdFilePath => Path.Combine(BaseFolder, "id.txt");
    public static string LogFilePath => Path.Combine(BaseFolder, "servizio.log");

    public static bool IsAdministrator
    {
        get
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    public static bool IsRunningAsSystem
    {
        get
        {
            using var identity = WindowsIdentity.GetCurrent();
            return identity.IsSystem;
        }
    }

    /// <summary>Letto dall'app dell'utente: l'accesso non presidiato è attivo su questo PC.</summary>
    public static bool IsActiveForUsers() => File.Exists(ActiveFilePath);

    /// <summary>L'ID di questo PC col quale il servizio sta sul server, o null se non ne ha ancora uno.</summary>
    public static string? ReadId()
    {
        try
        {
            var id = File.Exists(IdFilePath) ? File.ReadAllText(IdFilePath).Trim() : null;
            return HealthLimits.ValidDeviceId(id) ? id : null;
        }
        catch { return null; }
    }

    /// <summary>Crea la cartella, o ne rimette i permessi: solo SISTEMA e Amministratori.</summary>
    public static void SecureFolder()
    {
        var access = new DirectorySecurity();
        access.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        foreach (var account in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
        {
            access.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(account, null),
                FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
        }
        access.SetOwner(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));

        var folder = new DirectoryInfo(Folder);
        if (!folder.Exists)
            folder.Create(access);
        try { folder.SetAccessControl(access); }
        catch (PlatformNotSupportedException)
        {
            // Mono su Linux non ha le ACL di Windows: vale il modo Unix, solo il proprietario (root).
            new Mono.Unix.UnixFileInfo(Folder).FileAccessPermissions = Mono.Unix.FileAccessPermissions.UserReadWriteExecute;
        }
    }

    /// <summary>La cartella c'è, è di SISTEMA o degli Amministratori e nessun altro vi ha accesso.</summary>
    public static bool FolderIsSafe()
    {
        try
        {
            if (!Directory.Exists(Folder))
                return false;
            var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            var admins = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            try
            {
                var acl = new DirectoryInfo(Folder).GetAccessControl();
                var owner = acl.GetOwner(typeof(SecurityIdentifier));
                if (owner != system && owner != admins)
                    return false;
                foreach (FileSystemAccessRule rule in acl.GetAccessRules(true, true, typeof(SecurityIdentifier)))
                {
                    if (rule.AccessControlType == AccessControlType.Allow && rule.IdentityReference != system && rule.IdentityReference != admins)
                        return false;
                }
                return true;
            }
            catch (PlatformNotSupportedException)
            {
                var info = new Mono.Unix.UnixFileInfo(Folder);
                return info.OwnerUserId == 0 && (info.FileAccessPermissions
                    & (Mono.Unix.FileAccessPermissions.GroupReadWriteExecute | Mono.Unix.FileAccessPermissions.OtherReadWriteExecute)) == 0;
            }
        }
        catch { return false; }
    }

    /// <summary>Il pacchetto, o null se non c'è o la cartella non è sicura.</summary>
    public static UnattendedConfig? Load()
    {
        try
        {
            return FolderIsSafe() && File.Exists(FilePath)
                ? JsonSerializer.Deserialize<UnattendedConfig>(File.ReadAllText(FilePath))
                : null;
        }
        catch { return null; }
    }

    /// <summary>Salva il pacchetto e aggiorna i due file che gli utenti leggono.</summary>
    public void Save()
    {
        SecureFolder();
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
        if (Enabled) File.WriteAllText(ActiveFilePath, "attivo");
        else File.Delete(ActiveFilePath);
        if (Id is not null) File.WriteAllText(IdFilePath, Id);
    }
}
