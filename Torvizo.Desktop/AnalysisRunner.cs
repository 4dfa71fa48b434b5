/*
 * Runs a PC analysis either inside a windowless process of the logged-on Windows user or, when the
 * session has no user, directly in the calling process on local fixed-disk folders only. The
 * launching side writes a JSON request into a fresh per-run folder in the user's profile while
 * impersonating them. It then starts this same assembly with "--analisi", polls a progress file
 * every second and, once the worker exits, reads an "ok|path" or "errore|message" line from a done
 * file. The worker side runs Analisi on a background thread and appends its messages to that
 * progress file. An accepted result must sit directly in the run folder, start with "CLAN1" and
 * fit a size cap; with copyToSystem it is copied into the calling process's own folder. Entries
 * older than one hour are purged from both folder trees.
 */
using System.ComponentModel;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;
using Torvizo.Shared;

namespace Torvizo.Desktop;

/// <summary>Esegue l'analisi del PC (comprese le cartelle dell'utente)
/// in un processo dell'utente collegato, che scrive un file che noi
/// riconsegniamo. Senza nessun utente collegato, se il file va al servizio,
/// la fa il servizio stesso sulle sole cartelle locali.</summary>
internal static class AnalysisRunner
{
    /// <summary>
    /// The worker (RunHere, Append) and the launching side (ReadNew, the done-file read) each
    /// combine these names with the same per-run folder, so both sides must use these constants.
    /// </summary>
    private const string ProgressFile = "avanzamento.txt";
    private const string DoneFile = "fine.txt";
    /// <summary>Tetto dell'analisi copiata nella cartella del servizio. Il
    /// file che resta nel profilo dell'utente può arrivare al tetto del
    /// trasferimento.</summary>
    private const long MaxWorkerBytes = 95L * 1024 * 1024;
    /// <summary>
    /// Cap used when the result stays in the user's profile: 2000 MiB, or 2,097,152,000 bytes.
    /// </summary>
    private const long MaxTransferBytes = 2000L * 1024 * 1024;
    /// <summary>
    /// ReadNew stops once its offset reaches 1 MiB, so progress lines written after that are never
    /// shown.
    /// </summary>
    private const long MaxProgressBytes = 1024 * 1024;
    /// <summary>
    /// Applied by the worker as a cancellation timeout and by the launcher as a wall-clock limit,
    /// each measured from its own start.
    /// </summary>
    public static readonly TimeSpan MaxDuration = TimeSpan.FromHours(8);
    /// <summary>
    /// Used for "N0" formatting, so 1234567 is shown as "1.234.567".
    /// </summary>
    private static readonly CultureInfo Italian = new("it-IT");
    /// <summary>
    /// Resolved against the user's token, so it points into that user's profile rather than the
    /// caller's.
    /// </summary>
    private static readonly Guid FOLDERID_LocalAppData = new("F1B32785-6FBA-4FCF-9D55-7B8E7F157091");
    /// <summary>
    /// CREATE_UNICODE_ENVIRONMENT is needed because the block from CreateEnvironmentBlock is
    /// Unicode.
    /// </summary>
    private const uint CREATE_NO_WINDOW = 0x08000000;
    private const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSEnumerateSessions(nint server, int reserved, int version, out nint sessions, out int count);
    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(nint memory);
    [DllImport("kernel32.dll")]
    internal static extern uint WTSGetActiveConsoleSessionId();
    /// <summary>
    /// Fails when the session has no logged-on user, and RunAsUserAsync and ActiveUserSession both
    /// use that failure as their test.
    /// </summary>
    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint session, out nint token);
    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out nint environment, nint token, bool inherit);
    [DllImport("userenv.dll")]
    private static extern bool DestroyEnvironmentBlock(nint environment);
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool CloseHandle(nint h);
    /// <summary>
    /// Called with a 0 ms timeout as a non-blocking check: a return of 0 means the process has
    /// already exited.
    /// </summary>
    [DllImport("kernel32.dll")]
    internal static extern uint WaitForSingleObject(nint h, uint ms);
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool TerminateProcess(nint h, uint code);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern bool CreateProcessAsUser(nint token, string application, string commandLine, nint processAttributes,
        nint threadAttributes, bool inheritHandles, uint flags, nint environment, string currentDirectory,
        ref STARTUPINFO startup, out PROCESS_INFORMATION info);

    /// <summary>
    /// PreserveSig = false turns a failing HRESULT into a thrown exception instead of a return
    /// value.
    /// </summary>
    [DllImport("shell32.dll", PreserveSig = false, CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.LPWStr)]
    private static extern string SHGetKnownFolderPath(
        [MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint flags, nint token);

    /// <summary>Eseguita nel processo dell'utente: legge la richiesta, fa
    /// l'analisi e scrive l'esito nella cartella indicata.</summary>
    public static int RunHere(string requestFile, string outFolder)
    {
        // Every failure, including an invalid request, ends as an "errore|" line in the done file
        // and exit code 1.
        try
        {
            var request = JsonSerializer.Deserialize<AnalysisRequest>(File.ReadAllText(requestFile));
            // Validate returns error text for a bad request, and the null check covers JSON that
            // deserialized to null.
            if (request?.Validate() != null || request == null) throw new InvalidOperationException("Richiesta non valida.");
            using var limit = new CancellationTokenSource(MaxDuration);
            var (file, error) = Run(request, outFolder, m => Append(outFolder, m), limit.Token);
            // The launcher splits this line at the first '|' only, so an error message may itself
            // contain '|'.
            File.WriteAllText(Path.Combine(outFolder, DoneFile), file != null ? "ok|" + file : "errore|" + error);
            return file == null ? 1 : 0;
        }
        catch (Exception ex)
        {
            // If even this write fails, the launcher finds no done file and reports that the
            // analysis closed without a result.
            try { File.WriteAllText(Path.Combine(outFolder, DoneFile), "errore|" + ex.Message); } catch { }
            return 1;
        }
    }

    private static void Append(string folder, string message)
    {
        // Newlines are flattened so each message stays one line for ReadNew, and write errors are
        // swallowed so progress never stops the analysis.
        try { File.AppendAllText(Path.Combine(folder, ProgressFile), message.Replace('\n', ' ') + "\n"); } catch { }
    }

    /// <summary>
    /// Placeholders resolve to the current process's own profile folders, and other entries are
    /// kept as given. Empty or nonexistent paths are dropped, and duplicates are removed
    /// case-insensitively. For example, "%DESKTOP%", "D:\Foto" and "d:\foto", with D:\Foto present,
    /// give two folders.
    /// </summary>
    private static List<string> Folders(AnalysisRequest request) =>
        request.Cartelle.Select(c => c switch
        {
            "%DESKTOP%" => Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            "%DOCUMENTI%" => Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "%IMMAGINI%" => Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
            "%DOWNLOAD%" => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"),
            _ => c,
        }).Where(c => !string.IsNullOrEmpty(c) && Directory.Exists(c)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    private static (string? file, string? error) Run(AnalysisRequest request, string outFolder, Action<string> progress, CancellationToken cancel)
    {
        var folders = Folders(request);
        // Removed duplicates also count as missing: the example above gives 3 − 2 = 1.
        var missing = request.Cartelle.Count - folders.Count;
        if (missing > 0) progress($"{missing} cartelle non trovate su questo PC: saltate.");
        Directory.CreateDirectory(outFolder);
        var analysis = new Analisi(folders, outFolder, request.Rete, request.Pc, null);
        // A background thread does not keep the process alive, and the calling thread stays free
        // to relay messages and pass on cancellation.
        var thread = new Thread(() =>
        {
            try { analysis.Esegui(); }
            catch (Exception ex) { analysis.Errore = ex.Message; }
        }) { IsBackground = true };
        thread.Start();
        var lastProgress = DateTime.UtcNow;
        // Wakes every 500 ms to drain queued messages while the analysis runs.
        while (!thread.Join(500))
        {
            while (analysis.Messaggi.TryDequeue(out var message)) progress(message);
            // Counters are sent at most every 10 s, and the timer restarts only when Counters
            // returned text.
            if (DateTime.UtcNow - lastProgress > TimeSpan.FromSeconds(10))
            {
                var counters = Counters(analysis);
                if (counters != null) { lastProgress = DateTime.UtcNow; progress(counters); }
            }
            // Cancellation is cooperative: the loop keeps waiting until the analysis thread
            // notices Annulla and ends.
            if (cancel.IsCancellationRequested) analysis.Annulla = true;
        }
        while (analysis.Messaggi.TryDequeue(out var last)) progress(last);
        // Cancellation wins over an error, and an error wins over a missing file.
        if (analysis.Annullata) return (null, "Analisi interrotta.");
        if (analysis.Errore != null) return (null, analysis.Errore);
        var file = analysis.FileCreati.FirstOrDefault(f => f.EndsWith(".analisi", StringComparison.OrdinalIgnoreCase));
        if (file == null || !File.Exists(file)) return (null, "Il file dell'analisi non è stato creato.");
        return (file, null);
    }

    /// <summary>
    /// Phase 1 reports counting and phase 2 reports reading, while other phases return null. For
    /// example, Letti 250 of Contati 1000 gives "(25%)", and Min caps the percentage at 100. When
    /// Contati is 0 the percentage is left out, which avoids dividing by zero.
    /// </summary>
    private static string? Counters(Analisi a) => a.Fase switch
    {
        1 => $"Ricerca dei file: {a.Contati.ToString("N0", Italian)} trovati in {a.CartelleContate.ToString("N0", Italian)} cartelle…",
        2 => $"Lettura dei file: {a.Letti.ToString("N0", Italian)} di {a.Contati.ToString("N0", Italian)}" +
             (a.Contati > 0 ? $" ({Math.Min(100, a.Letti * 100 / a.Contati)}%)" : "") + "…",
        _ => null,
    };

    /// <summary>Esegue l'analisi in un processo dell'utente collegato, senza
    /// finestre. Il file resta nel profilo dell'utente o, con copyToSystem,
    /// viene copiato nella cartella del servizio: qui ne restituiamo il
    /// nome.</summary>
    public static async Task<(string? file, string? error)> RunAsUserAsync(
        uint session, AnalysisRequest request, Action<string> progress, CancellationToken cancel, bool copyToSystem)
    {
        // When no user is logged on, the code takes a fallback branch that runs the analysis in
        // this process.
        if (!WTSQueryUserToken(session, out var raw))
        {
            // Nessun utente collegato: l'analisi la fa il servizio, come
            // SYSTEM, sulle sole cartelle locali.
            if (!copyToSystem)
                return (null, "Nessun utente collegato a Windows: l'analisi in assistenza si fa solo con un utente collegato.");
            progress("Nessun utente collegato a Windows: analizzo solo rete, PC e le cartelle locali indicate.");
            // Local keeps only absolute paths on fixed drives, so placeholders like "%DESKTOP%"
            // are dropped here.
            var systemOnly = request with { Cartelle = request.Cartelle.Where(Local).ToList() };
            var outFolder = Path.Combine(HealthStorage.Folder, "analisi", Guid.NewGuid().ToString("N"));
            // Either the caller's token or the 8-hour limit can stop the run. Run blocks
            // synchronously on a pool thread.
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            limit.CancelAfter(MaxDuration);
            return await Task.Run(() => Run(systemOnly, outFolder, progress, limit.Token), CancellationToken.None);
        }
        // The handle is disposed when the method ends, after the finally block below has used it
        // to delete the folder.
        using var token = new SafeAccessTokenHandle(raw);
        nint environment = nint.Zero;
        nint process = nint.Zero;
        string? folder = null;
        // Set only when the result file is handed back in place, so that the finally block leaves
        // its folder alone.
        var keepFolder = false;
        try
        {
            // Cartella temporanea nel profilo dell'utente stesso.
            var local = SHGetKnownFolderPath(FOLDERID_LocalAppData, 0, token.DangerousGetHandle());
            // The path is under the user's local app data, in Temp\TorvizoHelper-analisi, with one
            // GUID-named subfolder per run.
            var root = Path.Combine(local, "Temp", "TorvizoHelper-analisi");
            // Creata come utente, così la cartella è sua.
            folder = Path.Combine(root, Guid.NewGuid().ToString("N"));
            var requestFile = Path.Combine(folder, "richiesta.json");
            // Impersonating makes the user the owner of the folder and request file, so the worker
            // can read them. The sweep of old runs also happens under the user's rights.
            WindowsIdentity.RunImpersonated(token, () =>
            {
                CleanOld(root);
                Directory.CreateDirectory(folder);
                File.WriteAllText(requestFile, JsonSerializer.Serialize(request));
            });

            var programma = typeof(AnalysisRunner).Assembly.Location;
            // inherit = false builds the user's own environment instead of copying the caller's.
            if (!CreateEnvironmentBlock(out environment, token.DangerousGetHandle(), false))
                throw new Win32Exception();
            // With lpDesktop set to winsta0\default, the worker runs on the interactive desktop,
            // and CREATE_NO_WINDOW keeps it without a console.
            var startup = new STARTUPINFO
            {
                cb = Marshal.SizeOf<STARTUPINFO>(),
                lpDesktop = @"winsta0\default",
            };
            // Paths are quoted because profile paths can contain spaces.
            var command = $"\"{programma}\" --analisi \"{requestFile}\" \"{folder}\"";
            if (!CreateProcessAsUser(token.DangerousGetHandle(), programma, command, nint.Zero, nint.Zero, false,
                CREATE_UNICODE_ENVIRONMENT | CREATE_NO_WINDOW, environment, Path.GetDirectoryName(programma),
                ref startup, out var info))
                throw new Win32Exception();
            // Only the process handle is needed, for the exit check and for termination in
            // finally.
            CloseHandle(info.hThread);
            process = info.hProcess;
            progress("Analisi avviata (come l'utente collegato, senza finestre).");
            var started = DateTime.UtcNow;
            var progressFile = Path.Combine(folder, ProgressFile);
            // Byte offset in the progress file that has been consumed so far, advanced by ReadNew.
            long position = 0;
            while (true)
            {
                // The exit state is sampled before reading so that the lines written just before
                // exit are still relayed before the loop breaks.
                var finished = WaitForSingleObject(process, 0) == 0;
                foreach (var message in WindowsIdentity.RunImpersonated(token, () => ReadNew(progressFile, ref position))) progress(message);
                if (finished) break;
                // Returning here leaves the worker running, and finally then terminates it.
                if (cancel.IsCancellationRequested || DateTime.UtcNow - started > MaxDuration)
                    return (null, cancel.IsCancellationRequested ? "Analisi interrotta." : "Analisi interrotta: troppo lunga.");
                // The delay cannot be cancelled, so a cancellation is noticed at the next check,
                // at most about a second later.
                await Task.Delay(1000, CancellationToken.None);
            }
            var outcome = WindowsIdentity.RunImpersonated(token, () =>
            {
                var doneFile = Path.Combine(folder, DoneFile);
                // A missing done file, or one of 4096 bytes or more, is treated as a failure.
                return File.Exists(doneFile) && new FileInfo(doneFile).Length < 4096 ? File.ReadAllText(doneFile) : "errore|L'analisi si è chiusa senza risultato.";
            }).Split('|', 2);
            // For example, "errore|Richiesta non valida." yields that message, while "ok" with no
            // '|' yields "Analisi non riuscita.".
            if (outcome[0] != "ok" || outcome.Length != 2) return (null, outcome.Length == 2 ? outcome[1] : "Analisi non riuscita.");
            var userFile = outcome[1].Trim();
            // The path reported by the worker must lie directly in this run's folder and end in
            // ".analisi"; otherwise it is rejected without being opened.
            if (!Path.GetDirectoryName(Path.GetFullPath(userFile))!.Equals(folder, StringComparison.OrdinalIgnoreCase)
                || !userFile.EndsWith(".analisi", StringComparison.OrdinalIgnoreCase))
                return (null, "Risultato dell'analisi non valido.");
            // The cap depends on the destination: 95 MiB for a copy and 2000 MiB when the file
            // stays in place.
            var maxBytes = copyToSystem ? MaxWorkerBytes : MaxTransferBytes;
            // The length must be over 64 bytes and within the cap, and the first five bytes must
            // read "CLAN1" in ASCII.
            var validUserFile = WindowsIdentity.RunImpersonated(token, () =>
            {
                using var header = new FileStream(userFile, FileMode.Open, FileAccess.Read, FileShare.Read);
                var magic = new byte[5];
                return header.Length > 64 && header.Length <= maxBytes
                    && header.Read(magic, 0, magic.Length) == magic.Length && Encoding.ASCII.GetString(magic) == "CLAN1";
            });
            // The length is read again only to choose the message. For example, a 95 MiB cap reads
            // "massimo 95 MB".
            if (!validUserFile)
                return (null, WindowsIdentity.RunImpersonated(token, () => new FileInfo(userFile).Length) is var length && length > maxBytes
                    ? $"Il file dell'analisi è troppo grande (massimo {maxBytes / (1024 * 1024)} MB): analizza meno cartelle"
                        + (copyToSystem ? " o falla durante un'assistenza." : ".")
                    : "Risultato dell'analisi non valido.");
            if (!copyToSystem)
            {
                keepFolder = true;
                return (userFile, null);  // resta nel profilo dell'utente
            }
            // Altrimenti lo tiene il servizio, nella sua cartella.
            var systemRoot = Path.Combine(HealthStorage.Folder, "analisi");
            Directory.CreateDirectory(systemRoot);
            // Removes leftovers older than one hour from earlier runs, both files and folders.
            CleanOld(systemRoot);
            var systemFile = Path.Combine(systemRoot, Guid.NewGuid().ToString("N") + ".analisi");
            var saved = false;
            // The target is created under the caller's identity, while the source is read as the
            // user inside the impersonation. CreateNew fails if the name already exists.
            using (var target = new FileStream(systemFile, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                saved = WindowsIdentity.RunImpersonated(token, () =>
                {
                    byte[] magic, buffer;
                    using (var source = new FileStream(userFile, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        magic = new byte[5];
                        var declared = source.Length;
                        // The checks are repeated on the stream actually being copied, because the
                        // file may have changed since the header check.
                        if (declared <= 64 || declared > MaxWorkerBytes
                            || source.Read(magic, 0, magic.Length) != magic.Length
                            || Encoding.ASCII.GetString(magic) != "CLAN1")
                        { return false; }
                        target.Write(magic, 0, magic.Length);
                        buffer = new byte[81920];
                        var copied = (long)magic.Length;
                        int read;
                        while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            copied += read;
                            // Copied bytes are counted independently of the declared length, so a
                            // file that grows during the copy is still stopped at 95 MiB.
                            if (copied > MaxWorkerBytes) return false;
                            target.Write(buffer, 0, read);
                        }
                    }
                    return true;
                });
            // The partial copy is removed before the error is returned.
            if (!saved) { try { File.Delete(systemFile); } catch { } return (null, "Risultato dell'analisi non valido."); }
            return (systemFile, null);
        }
        catch (Exception ex) when (ex is Win32Exception or IOException or UnauthorizedAccessException or COMException)
        {
            // Only these exception types become an error result, and any others propagate after
            // finally runs.
            return (null, "Analisi non riuscita: " + ex.Message);
        }
        finally
        {
            if (process != nint.Zero)
            {
                // A worker still running after cancellation, timeout or an error is killed with
                // exit code 1.
                if (WaitForSingleObject(process, 0) != 0) TerminateProcess(process, 1);
                CloseHandle(process);
            }
            if (environment != nint.Zero) DestroyEnvironmentBlock(environment);
            // The folder is deleted as the user, who owns it.
            if (folder != null && !keepFolder) TryDeleteAsUser(token, folder);
        }
    }

    /// <summary>Come l'utente, perché la cartella è sua.</summary>
    private static void TryDeleteAsUser(SafeAccessTokenHandle token, string folder)
    {
        // Deletes recursively, and any failure is ignored.
        try { WindowsIdentity.RunImpersonated(token, () => { if (Directory.Exists(folder)) Directory.Delete(folder, true); }); }
        catch { }
    }

    /// <summary>Nuove righe dal file di avanzamento; si ferma all'ultimo a capo.</summary>
    private static List<string> ReadNew(string path, ref long position)
    {
        // Only complete lines are consumed. For example, reading "a\nb" from offset 0 returns
        // ["a"] and moves the offset to 2; "b" waits for its newline.
        var result = new List<string>();
        try
        {
            if (position >= MaxProgressBytes || !File.Exists(path)) return result;
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            if (stream.Length <= position) return result;
            stream.Position = position;
            // The buffer never reaches past the 1 MiB limit.
            var buffer = new byte[Math.Min(stream.Length - position, MaxProgressBytes - position)];
            var read = stream.Read(buffer, 0, buffer.Length);
            var text = Encoding.UTF8.GetString(buffer, 0, read);
            var cut = text.LastIndexOf('\n');
            if (cut < 0) return result;  // riga non ancora finita: al prossimo giro
            // The offset counts bytes, so the consumed text is re-measured in UTF-8. Since '\n' is
            // a single byte, the cut always falls on a character boundary.
            position += Encoding.UTF8.GetByteCount(text[..(cut + 1)]);
            // Lines have any trailing '\r' removed, and empty lines are skipped.
            result.AddRange(text[..cut].Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        // After an I/O error, nothing is consumed and the same bytes are read again on the next
        // poll.
        return result;
    }

    /// <summary>Via analisi vecchie di oltre un'ora (sessioni finite male).</summary>
    public static void CleanOld(string folder)
    {
        try
        {
            // Subfolders and files created more than an hour ago are deleted. The first error
            // silently ends the whole sweep.
            foreach (var d in Directory.Exists(folder) ? Directory.GetDirectories(folder) : Array.Empty<string>())
                if (DateTime.UtcNow - Directory.GetCreationTimeUtc(d) > TimeSpan.FromHours(1)) Directory.Delete(d, true);
            foreach (var f in Directory.Exists(folder) ? Directory.GetFiles(folder) : Array.Empty<string>())
                if (DateTime.UtcNow - File.GetCreationTimeUtc(f) > TimeSpan.FromHours(1)) File.Delete(f);
        }
        catch { }
    }

    /// <summary>Cartella indicata con un percorso assoluto su un disco fisso
    /// locale.</summary>
    internal static bool Local(string c)
    {
        try
        {
            // Placeholders, relative paths and UNC paths are rejected because they do not start
            // with a drive letter, a colon and a backslash.
            if (c.StartsWith('%') || !Regex.IsMatch(c, @"^[A-Za-z]:\\")) return false;
            // The path is normalized and checked again, so that a path containing ".." cannot
            // leave the drive pattern. The drive must be a fixed disk, which rules out removable,
            // network and optical drives.
            var full = Path.GetFullPath(c);
            return Regex.IsMatch(full, @"^[A-Za-z]:\\") && new DriveInfo(full[..1]).DriveType == DriveType.Fixed;
        }
        catch { return false; }
    }

    /// <summary>Sessione con un utente collegato: prima quella della console,
    /// poi la prima sessione attiva; altrimenti quella della console.</summary>
    public static uint ActiveUserSession()
    {
        // A value of uint.MaxValue means no session is attached to the console.
        var console = WTSGetActiveConsoleSessionId();
        // The token is only a probe, so it is closed at once.
        if (console != uint.MaxValue && WTSQueryUserToken(console, out var t)) { CloseHandle(t); return console; }
        if (WTSEnumerateSessions(nint.Zero, 0, 1, out var info, out var count))
        {
            try
            {
                // The entries form a contiguous array, read one struct size at a time.
                var size = Marshal.SizeOf<WTS_SESSION_INFO>();
                for (var i = 0; i < count; i++)
                {
                    var one = Marshal.PtrToStructure<WTS_SESSION_INFO>(info + i * size);
                    // State 0 means an active session.
                    if (one.State == 0 && WTSQueryUserToken(one.SessionId, out var userToken)) { CloseHandle(userToken); return one.SessionId; }
                }
            }
            finally { WTSFreeMemory(info); }
        }
        // The console session is returned even without a user, or as uint.MaxValue, and
        // RunAsUserAsync then takes its no-user branch.
        return console;
    }

    /// <summary>
    /// The field order mirrors the Win32 STARTUPINFOW layout, and cb must hold its marshalled size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct STARTUPINFO
    {
        public int cb;
        public string? lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public nint lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    /// <summary>
    /// Filled by CreateProcessAsUser, and the caller must close both handles.
    /// </summary>
    internal struct PROCESS_INFORMATION
    {
        public nint hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }

    /// <summary>
    /// Read from WTSEnumerateSessions output; the name pointer is not used here.
    /// </summary>
    private struct WTS_SESSION_INFO
    {
        public uint SessionId;
        public nint WinStationName;
        public int State;
    }
}
