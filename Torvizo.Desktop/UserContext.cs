using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace Torvizo.Desktop;

/// <summary>
/// Permette al pc non in una sessione utilizzato di poter rispondere alle richieste di trasferimento dati dal server 
/// </summary>
public sealed class UserContext
{
    // Restituisce solo utenti attualmente loggati
    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    [return: MarshalAs(UnmanagedType.LPWStr)]
    private static extern string SHGetKnownFolderPath(
        [MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint flags, IntPtr token);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// Current has no token provider, so Run calls the action directly and KnownFolder resolves
    /// folders for the account this process runs under.
    /// </summary>
    public static readonly UserContext Current = new(null);

    private readonly Func<IntPtr>? _tokenProvider;

    private UserContext(Func<IntPtr>? tokenProvider) => _tokenProvider = tokenProvider;

    public static UserContext ActiveSessionUser()
    {
        return new UserContext(() =>
        {
            // The session of the logged-on user, not this process's: a service runs in session 0.
            uint sessionId = AnalysisRunner.ActiveUserSession();

            // This fails when no user is logged on, for example at the sign-in screen. Every call
            // that needs the token then throws InvalidOperationException.
            if (!WTSQueryUserToken(sessionId, out var token))
                throw new InvalidOperationException(
                    "Nessun utente collegato a Windows: i file non sono disponibili (es. PC alla schermata di accesso).");
            return token;
        });
    }


    /// <summary>
    /// Esegue 'action' impersonando l'utente. In contesto corrente esegue diretto.
    /// </summary>
    public T Run<T>(Func<T> action)
    {
        if (_tokenProvider == null)
            return action();

        // A new token is queried on every call, so a logon or logoff between calls is picked up.
        IntPtr token = _tokenProvider();
        using var safe = new SafeAccessTokenHandle(token);
        return WindowsIdentity.RunImpersonated<T>(safe, action);
        // CloseHandle del token viene fatto da Dispose di SafeAccessTokenHandle
    }
    
    public string ReceiveFolder()
        => Path.Combine(KnownFolder(FOLDERID_Downloads), "Torvizo Helper");
    
    public IEnumerable<(string Name, string Path)> MainFolders()
    {
        var folders = new (string Name, Guid Id)[]
        {
            ("Desktop", FOLDERID_Desktop),
            ("Documenti", FOLDERID_Documents),
            ("Download", FOLDERID_Downloads),
        };
        foreach (var entry in folders)
        {
            string? path = null;
            // Any error, including no logged-on user, drops only that folder instead of failing
            // the whole list.
            try { path = KnownFolder(entry.Id); } catch { }
            if (!string.IsNullOrEmpty(path))
                yield return (entry.Name, path!);
        }
    }

    /// <summary>
    /// Restituisce il percorso della Known Folder, per l'utente della sessione
    /// se c'è un token, altrimenti per il contesto corrente.
    /// </summary>
    private string KnownFolder(Guid id)
    {
        if (_tokenProvider == null)
            return SHGetKnownFolderPath(id, 0, IntPtr.Zero);

        IntPtr userToken = _tokenProvider();
        // With PreserveSig false, a failing HRESULT becomes an exception. The finally still closes
        // the token.
        try { return SHGetKnownFolderPath(id, 0, userToken); }
        finally { CloseHandle(userToken); }
    }

    private static readonly Guid FOLDERID_Downloads = new("374DE290-123F-4565-9164-39C4925E467B");

    private static readonly Guid FOLDERID_Desktop = new("B4BFCC3A-DB2C-424C-B029-7FE99A87C641");
    private static readonly Guid FOLDERID_Documents = new("FDD39AD0-238F-46AF-ADB4-6C85480369C7");

}
