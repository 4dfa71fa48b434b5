using System.Diagnostics;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;

namespace Torvizo.Desktop;

/// <summary>
/// Installa in silenzio il driver dei sensori (PawnIO) sul quale poggia il controllo della
/// salute del PC.
///
/// Lo installa l'agente, che gira come SISTEMA. Prima di lanciare l'installatore scaricato
/// se ne verificano la firma digitale e il firmatario.
/// </summary>
internal static class PawnIoSetup
{
    /// <summary>
    /// The 'latest' link points to whichever release is current, so the downloaded file can change
    /// between attempts; the signature check below is what ties it to the expected signer.
    /// </summary>
    public const string DownloadUrl = "https://github.com/namazso/PawnIO.Setup/releases/latest/download/PawnIO_setup.exe";

    /// <summary>Il firmatario atteso dell'installatore.</summary>
    private const string ExpectedSigner = "namazso.eu";

    private static readonly TimeSpan RetryEvery = TimeSpan.FromDays(7);

    private static string AttemptFile => Path.Combine(HealthStorage.Folder, "pawnio-tentativo.txt");

    /// <summary>
    /// Il driver è già nel PC? Lo dice il servizio che registra.
    /// </summary>
    public static bool IsInstalled()
    {
        // Any error here, not only a missing service, counts as not installed and lets an install
        // attempt go ahead.
        try
        {
            using var service = new ServiceController("PawnIO");
            _ = service.Status; // se il servizio non esiste, lancia
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Scarica e installa il driver, se manca: solo come SISTEMA, con la cartella protetta,
    /// e al massimo un tentativo ogni sette giorni.
    /// </summary>
    /// <returns>true solo se il driver è stato installato in questo giro.</returns>
    public static async Task<bool> EnsureInstalledAsync(CancellationToken cancel)
    {
        // Already present returns false as well, so the result alone can't tell this apart from a
        // failed attempt.
        if (IsInstalled()) return false;

        // Without SYSTEM or a protected folder nothing is downloaded and no attempt time is
        // recorded.
        if (!UnattendedConfig.IsRunningAsSystem || !UnattendedConfig.FolderIsSafe())
            return false;

        // Errors are logged and become false, but once the caller's token is cancelled they reach
        // the caller, including the TimeoutException from a cancelled wait.
        try
        {
            // The file holds UTC ticks. A value that doesn't parse counts as no recent attempt; a
            // time in the future keeps blocking until seven days after it.
            if (File.Exists(AttemptFile)
                && long.TryParse(File.ReadAllText(AttemptFile).Trim(), out var ticks)
                && DateTime.UtcNow - new DateTime(ticks, DateTimeKind.Utc) < RetryEvery)
                return false;

            HealthStorage.EnsureFolder();
            // Scritto prima del tentativo: se non riesce, il prossimo arriva comunque solo
            // dopo una settimana.
            File.WriteAllText(AttemptFile, DateTime.UtcNow.Ticks.ToString());

            var setup = Path.Combine(HealthStorage.Folder, "PawnIO_setup.exe");
            byte[] bytes;
            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) })
            {
                http.DefaultRequestHeaders.UserAgent.ParseAdd("TorvizoHelper");
                bytes = await http.GetByteArrayAsync(DownloadUrl, cancel);
            }
            // Accepted size is 100,000 to 50,000,000 bytes; anything else is thrown and ends up in
            // the log.
            if (bytes.Length is < 100000 or > 50000000)
                throw new InvalidOperationException("file di dimensione inattesa");
            await File.WriteAllBytesAsync(setup, bytes, cancel);

            // Il file resta aperto in sola lettura finché l'installatore non ha finito: dopo la
            // verifica della firma nessuno lo può più sostituire.
            int code;
            // FileShare.Read lets the trust check and the installer open the file while refusing
            // writers.
            using (var locked = new FileStream(setup, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (!SignedBy(setup, ExpectedSigner))
                {
                    // The handle has to close first: without delete sharing, File.Delete would
                    // fail while it is open.
                    locked.Dispose();
                    File.Delete(setup);
                    LocalSessionLog.Write("Driver dei sensori NON installato: firma dell'installatore non valida");
                    return false;
                }

                var start = new ProcessStartInfo(setup, "-install -silent")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };
                using var process = Process.Start(start);
                using var wait = CancellationTokenSource.CreateLinkedTokenSource(cancel);
                // Three minutes from here, linked to the caller's token: whichever comes first
                // ends the wait.
                wait.CancelAfter(TimeSpan.FromMinutes(3));
                try { await process!.WaitForExitAsync(wait.Token); }
                catch (OperationCanceledException)
                {
                    // Kill(true) also stops the processes the installer started.
                    try { process!.Kill(true); } catch { }
                    throw new TimeoutException("l'installatore non ha finito entro 3 minuti");
                }
                code = process!.ExitCode;
            }

            // Only reached on a normal exit; after a timeout or an error the downloaded file is
            // left in HealthStorage.Folder.
            File.Delete(setup);

            // 3010: installato, serve un riavvio
            var ok = code is 0 or 3010;
            LocalSessionLog.Write(ok
                ? "Driver dei sensori (PawnIO) installato per il controllo della salute del PC"
                : $"Driver dei sensori non installato (codice {code})");
            // An accepted exit code still yields false if the service is not registered now.
            return ok && IsInstalled();
        }
        catch (Exception ex) when (!cancel.IsCancellationRequested)
        {
            LocalSessionLog.Write("Driver dei sensori non installato: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Firma digitale valida per Windows, e di chi ci si aspetta: il nome viene dal
    /// certificato della firma.
    /// </summary>
    internal static bool SignedBy(string path, string commonName)
    {
        // Windows trust comes first; the name comparison alone would accept any certificate with
        // that name.
        if (!WinTrust.Verify(path)) return false;

        try
        {
            // The certificate is the signer's from the file's Authenticode signature; the
            // comparison is ordinal, so case must match exactly.
            using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            return string.Equals(
                cert.GetNameInfo(X509NameType.SimpleName, false),
                commonName, StringComparison.Ordinal);
        }
        catch { return false; }
    }

    private static class WinTrust
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private sealed class FileInfo
        {
            /// <summary>
            /// WinVerifyTrust requires the size of the marshalled structure in the first field.
            /// </summary>
            public uint StructSize = (uint)Marshal.SizeOf<FileInfo>();
            public string FilePath;
            public IntPtr File = IntPtr.Zero;
            public IntPtr KnownSubject = IntPtr.Zero;
        }

        [StructLayout(LayoutKind.Sequential)]
        private sealed class Data
        {
            public uint StructSize = (uint)Marshal.SizeOf<Data>();
            public IntPtr PolicyCallbackData = IntPtr.Zero;
            public IntPtr SipClientData = IntPtr.Zero;
            public uint UiChoice = 2;                     // WTD_UI_NONE
            public uint RevocationChecks = 1;             // WTD_REVOKE_WHOLECHAIN
            public uint UnionChoice = 1;                  // WTD_CHOICE_FILE
            public IntPtr FileInfoPtr;
            /// <summary>
            /// StateAction stays 0, so no state handle is kept and no closing call is needed.
            /// </summary>
            public uint StateAction;
            public IntPtr StateData = IntPtr.Zero;
            public string UrlReference;
            public uint ProvFlags = 0x00000080;           // WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT
            public uint UiContext;
            public IntPtr SignatureSettings = IntPtr.Zero;
        }

        [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = false, CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid action, Data data);

        private static readonly Guid ActionGenericVerifyV2 = new("{00aac56b-cd44-11d0-8cc2-00c04fc295ee}");

        public static bool Verify(string path)
        {
            var fileInfo = new FileInfo { FilePath = path };
            var pFile = Marshal.AllocHGlobal(Marshal.SizeOf<FileInfo>());
            try
            {
                Marshal.StructureToPtr(fileInfo, pFile, false);
                var data = new Data { FileInfoPtr = pFile };
                // A handle of -1 asks for no interface; only a 0 result counts as trusted.
                return WinVerifyTrust(new IntPtr(-1), ActionGenericVerifyV2, data) == 0;
            }
            finally
            {
                // DestroyStructure releases the unmanaged copy of FilePath made by StructureToPtr
                // before the block itself is freed.
                Marshal.DestroyStructure<FileInfo>(pFile);
                Marshal.FreeHGlobal(pFile);
            }
        }
    }
}
