using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;
using System.Text;
using Microsoft.Win32;

/// <summary>
/// Analisi delle cartelle: elenca i file (e le sottocartelle) con i loro nomi e la loro dimensione, e riassume tutto in rapporti.
///
/// Niente viene rimosso né spostato: si legge e basta.
/// </summary>
// <Complessita>
// Legge cartelle in parallelo (una coda condivisa svuotata da più thread); per le immagini e le presentazioni legge poi anche le
// caratteristiche (dimensioni, numero delle diapositive).
//
// Prepara un testo leggibile, un elenco in CSV (si apre in Excel e si ordina e filtra a piacere) e un riassunto ini
// (chiave=valore, UTF-8 con BOM); a questi si aggiungono, se richiesti, i rapporti della rete, dell'inventario del PC e il
// questionario. Tutti finiscono in un unico file cifrato .analisi.
// </Complessita>
internal class Analisi
{
    /// <summary>Il cifrato è sempre attivo: su disco non restano file in chiaro.</summary>
    public const bool Cifrato = true;

    // ------------------------------------------------------------------ tipi interni.

    /// <summary>Un file trovato durante l'analisi.</summary>
    private class InfoFile
    {
        public string Percorso;
        public string Nome;
        public string Est;
        public long Byte;
        public DateTime Creato;
        public DateTime Modificato;
        public string Dettagli = "";
    }

    /// <summary>Una cartella trovata durante l'analisi, con le sue sottocartelle e i suoi file.</summary>
    private class InfoCartella
    {
        public string Percorso;
        public string Nome;
        public string Errore;
        public int Livello;
        public long ByteTotali;
        public int FileTotali;
        public List<InfoCartella> Sotto = new List<InfoCartella>();
        public List<InfoFile> File = new List<InfoFile>();
    }

    /// <summary>Risultato dell'analisi di una cartella.</summary>
    private class Risultato
    {
        public string Radice;
        public InfoCartella Albero;
        public List<string> Errori;
        public List<InfoFile> Tutti;
        public List<InfoCartella> Cartelle;
    }

    /// <summary>Segnala che è stato l'utente ad annullare l'analisi.</summary>
    private class AnnullataException : Exception
    {
        public AnnullataException() { }
    }

    /// <summary>Una cartella ancora da leggere.</summary>
    private class Lavoro
    {
        public InfoCartella Cartella;
        public string Assoluto;
        public string Relativo;
    }

    // ------------------------------------------------------------------ campi di istanza.

    /// <summary>Cartelle da analizzare.</summary>
    public readonly List<string> Radici;
    public readonly bool ConRete;
    public readonly bool ConPc;

    /// <summary>Risultato dell'analisi della rete, o null se non era stata richiesta.</summary>
    public Rete Rete;
    /// <summary>Inventario del PC, o null se non era stato richiesto.</summary>
    public Inventario Pc;

    /// <summary>Risposte al questionario (domanda → risposta).</summary>
    private readonly Dictionary<string, string> questionario;

    public readonly string FileTxt, FileCsv, FileReteTxt, FileReteCsv, FilePcTxt, FilePcCsv,
        FileQuestionario, FileRiepilogo, FileCifrato;

    /// <summary>File creati (il cifrato).</summary>
    public readonly List<string> FileCreati = new List<string>();

    /// <summary>Righe di stato da mostrare nella voce «messaggio».</summary>
    public readonly ConcurrentQueue<string> Messaggi = new ConcurrentQueue<string>();

    private readonly string percorsoEseguibile, baseNome;
    private string radice;
    private List<string> errori;

    /// <summary>
    /// Phase numbers do not follow run order. The order is 1, 2, then 4 and 5 if requested, and 3
    /// last.
    /// </summary>
    public volatile int Fase;            // 1 scansione, 2 letture, 3 scrittura, 4 rete, 5 inventario del PC.
    public volatile int IndiceCorrente;   // 0, 1, 2…: quale cartella del totale è al lavoro (per le barre complessive).
    public volatile int Contati;         // file trovati
    public volatile int CartelleContate;
    public volatile int Letti;           // file di cui si sono lette le caratteristiche
    /// <summary>
    /// Not volatile. It is updated only through Interlocked.Add.
    /// </summary>
    public long ByteLetti;
    public volatile string Corrente;
    public volatile bool Annulla;
    public bool Annullata;
    /// <summary>Descrizione del guasto se l'operazione è fallita, null in caso contrario.</summary>
    public string Errore;

    /// <summary>Apre il disco per chiedergli le sue caratteristiche.</summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFile(string nome, uint accesso, uint condivisione,
        nint sicurezza, uint modo, uint attributi, nint modello);

    /// <summary>Struttura della richiesta al disco: «dimmi se le letture sparse ti costano».</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct STORAGE_PROPERTY_QUERY
    {
        public int PropertyId, QueryType;
        public byte Extra;
    }

    /// <summary>La risposta del disco: vera per i dischi meccanici, falsa per quelli a stato solido.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DEVICE_SEEK_PENALTY_DESCRIPTOR
    {
        public int Version, Size;
        public byte IncursSeekPenalty;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle disco, uint codice,
        ref STORAGE_PROPERTY_QUERY ingresso, int dimIngresso, out DEVICE_SEEK_PENALTY_DESCRIPTOR uscita,
        int dimUscita, out int restituiti, nint sovrapposto);

    private static readonly HashSet<string> estImmagini = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff"
    };

    private static readonly CultureInfo it = new CultureInfo("it-IT");

    /// <summary>Riporta un percorso alla forma completa, senza virgolette né barra finale (salvo per la sola lettera del disco).</summary>
    public static string Normalizza(string p)
    {
        // Quotes and a trailing backslash are removed. Example: "\"D:\Foto\\\"" becomes D:\Foto.
        p = Path.GetFullPath(p.Trim().Trim('"')).TrimEnd('\\');
        if (p.Length == 2 && p[1] == ':') p += "\\";   // se e' una lettera del disco, serve la barra: «M:\» e non «M:»
        return p;
    }

    /// <summary>Costruisce l'analisi delle cartelle indicate e, se richiesto, quella della rete e del PC su cui si gira.</summary>
    public Analisi(List<string> radici, string cartellaRisultati, bool conRete, bool conPc,
        Dictionary<string, string>? questionario)
    {
        Radici = radici.Select(Normalizza).ToList();
        ConRete = conRete; ConPc = conPc;
        this.questionario = questionario ?? new Dictionary<string, string>();
        percorsoEseguibile = typeof(Analisi).Assembly.Location;
        string macchina = Environment.MachineName;
        // The name changes once per second. Two runs in the same second on one machine get the
        // same name, and the later one replaces the earlier .analisi.
        baseNome = "analisi_" + NomeSicuro(macchina) + "_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
        // Si scrive nella cartella dei risultati solo se ci si può effettivamente scrivere; altrimenti sul Desktop.
        string dove = cartellaRisultati;
        try
        {
            // A probe file with a random name is created and deleted. Any failure, such as a
            // missing folder or no write rights, sends every output to the Desktop.
            string prova = Path.Combine(dove, "." + Guid.NewGuid().ToString("N"));
            File.WriteAllText(prova, ""); File.Delete(prova);
        }
        catch { dove = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory); }
        FileTxt = Path.Combine(dove, baseNome + ".txt");
        FileCsv = Path.Combine(dove, baseNome + ".csv");
        FileReteTxt = Path.Combine(dove, baseNome + "_rete.txt");
        FileReteCsv = Path.Combine(dove, baseNome + "_rete_dispositivi.csv");
        FilePcTxt = Path.Combine(dove, baseNome + "_pc.txt");
        FilePcCsv = Path.Combine(dove, baseNome + "_pc_programmi.csv");
        FileQuestionario = Path.Combine(dove, baseNome + "_questionario.txt");
        FileRiepilogo = Path.Combine(dove, baseNome + "_riepilogo.ini");
        FileCifrato = Path.Combine(dove, baseNome + ".analisi");
    }

    private static string NomeSicuro(string s)
    {
        foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        // Machine names are cut to 40 characters.
        return s.Length <= 40 ? s : s[..40];
    }

    public void Esegui()
    {
        DateTime inizio = DateTime.Now;
        try
        {
            var risultati = new List<Risultato>();
            if (Radici.Count > 0)
            {
                LeggiCartelle(risultati);
            }

            TimeSpan durata = DateTime.Now - inizio;
            if (ConRete)
            {
                Fase = 4;
                Rete = new Rete(() => Annulla, m => Messaggi.Enqueue(m));
                Rete.Esegui();
                Messaggi.Enqueue("Rete: " + Rete.DispositiviTrovati + " dispositivi trovati.");
            }
            if (ConPc)
            {
                Fase = 5;
                Pc = new Inventario(() => Annulla, m => Messaggi.Enqueue(m));
                Pc.Esegui();
            }
            Fase = 3;
            Corrente = null;
            Messaggi.Enqueue("Scrittura e cifratura del rapporto…");
            // GetBytes does not emit the BOM, so the preamble is prepended explicitly below.
            var utf8 = new UTF8Encoding(true);   // UTF-8 con BOM: Excel e Notepad capiscono gli accenti dall'inizio
            var contenuti = new List<Tuple<string, string>>();
            if (Radici.Count > 0)
            {
                contenuti.Add(Tuple.Create(FileTxt, Rapporto(risultati, durata)));
                contenuti.Add(Tuple.Create(FileCsv, Csv(risultati)));
            }
            if (ConRete)
            {
                contenuti.Add(Tuple.Create(FileReteTxt, Rete!.Rapporto));
                contenuti.Add(Tuple.Create(FileReteCsv, Rete!.CsvDispositivi));
            }
            if (ConPc)
            {
                contenuti.Add(Tuple.Create(FilePcTxt, Pc!.Rapporto));
                contenuti.Add(Tuple.Create(FilePcCsv, Pc!.CsvProgrammi ?? ""));
            }
            // Il questionario si aggiunge solo se c'e' almeno una risposta; il riepilogo c'e' sempre.
            if (questionario.Any(r => r.Value.Trim() != ""))
            {
                contenuti.Add(Tuple.Create(FileQuestionario, TestoQuestionario()));
            }
            // The copy keeps Pc.Riepilogo unchanged. The keys set below overwrite any entry of the
            // same name.
            var riepilogo = ConPc ? new Dictionary<string, string>(Pc!.Riepilogo) : new Dictionary<string, string>();
            riepilogo["nome"] = Environment.MachineName;
            riepilogo["utente"] = Environment.UserName;
            riepilogo["data"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
            // Lists only what was run. Example: folders plus PC gives "cartelle, pc".
            riepilogo["contenuto"] = string.Join(", ", new[] { Radici.Count > 0 ? "cartelle" : null, ConRete ? "rete" : null, ConPc ? "pc" : null }.Where(x => x != null));
            contenuti.Add(Tuple.Create(FileRiepilogo,
                string.Join("\r\n", riepilogo.Select(kv => kv.Key + "=" + (kv.Value ?? "").Replace("\r", " ").Replace("\n", " ")))
                + "\r\n"));
            ScriviCifrato(contenuti.Select(f => Tuple.Create(Path.GetFileName(f.Item1),
                utf8.GetPreamble().Concat(utf8.GetBytes(f.Item2)).ToArray())).ToList());
            FileCreati.Add(FileCifrato);
            int avvisi = risultati.Sum(r => r.Errori.Count);
            if (avvisi > 0) Messaggi.Enqueue(avvisi + " avvisi (cartelle non leggibili ecc.): sono elencati nel rapporto.");
        }
        catch (AnnullataException) { Annullata = true; }
        catch (OperationCanceledException) { Annullata = true; }
        catch (AggregateException ag) when (ag.Flatten().InnerExceptions.All(e => e is OperationCanceledException)) { Annullata = true; }
    }

    /// <summary>Testo del questionario: ogni domanda seguita dalla sua risposta.</summary>
    private string TestoQuestionario()
    {
        var sb = new StringBuilder();
        sb.AppendLine(new string('=', 90));
        sb.AppendLine(" QUESTIONARIO (compilato sul PC " + Environment.MachineName + " il " + DateTime.Now.ToString("dd/MM/yyyy HH:mm", it) + ")");
        sb.AppendLine(new string('=', 90));
        sb.AppendLine();
        foreach (var r in questionario)
        {
            sb.AppendLine(" ■ " + r.Key);
            string v = r.Value.Trim();
            // Multi-line answers are split so every line gets the same 5-space indent.
            sb.AppendLine(v == "" ? "     (nessuna risposta)" : string.Join(Environment.NewLine, v.Replace("\r\n", "\n").Split('\n').Select(x => "     " + x)));
            sb.AppendLine();
        }
        return sb.ToString();
    }

    // ------------------------------------------------------------------ cartelle.

    /// <summary>Scansiona tutte le cartelle indicate, poi legge le caratteristiche di foto e presentazioni.</summary>
    private void LeggiCartelle(List<Risultato> risultati)
    {
        Fase = 1;
        Messaggi.Enqueue("Ricerca dei file…");
        var alberi = new List<InfoCartella>();
        var erroriPerRadice = new List<List<string>>();     // per cartella, gli avvisi
        var daMisurare = new List<Tuple<InfoFile, string>>();   // le immagini e le presentazioni di tutte le cartelle
        // The degree for the reading phase is the largest one chosen for any root, and never less
        // than 4.
        int paralleli = 4;
        foreach (string r in Radici)
        {
            IndiceCorrente = alberi.Count; radice = r;
            int p = Paralleli(r);
            paralleli = Math.Max(paralleli, p);
            if (Radici.Count > 1) Messaggi.Enqueue("  " + (alberi.Count + 1) + "/" + Radici.Count + "  " + r);
            var errori = new List<string>();
            alberi.Add(Scansiona(r, errori, daMisurare, p));
            erroriPerRadice.Add(errori);
        }
        Messaggi.Enqueue("Trovati " + Contati.ToString("N0", it) + " file in " + CartelleContate.ToString("N0", it) + " cartelle.");
        Fase = 2;
        Messaggi.Enqueue("Lettura dei file (misure delle foto, diapositive delle presentazioni)…");
        // I file che non vanno misurati contano già come letti.
        Letti = Math.Max(0, Contati - daMisurare.Count);
        var opzioni = new ParallelOptions { MaxDegreeOfParallelism = paralleli };
        // Runs with the highest degree chosen over all roots, never below 4. Stop ends the loop
        // early, and Controlla below then turns the cancel into AnnullataException.
        Parallel.ForEach(daMisurare, opzioni, (x, stato) =>
        {
            if (Annulla) { stato.Stop(); return; }
            Corrente = x.Item2;
            string misura = Dettagli(x.Item2, x.Item1.Est);
            // Dettagli may already hold "nascosto", so the measurement is appended after a comma,
            // e.g. "nascosto, 1920x1080 px".
            if (misura != "") x.Item1.Dettagli = x.Item1.Dettagli == "" ? misura : x.Item1.Dettagli + ", " + misura;
            Interlocked.Increment(ref Letti);
        });
        Controlla();
        for (int i = 0; i < Radici.Count; i++)
        {
            var albero = alberi[i];
            Totali(albero);
            var cartelle = TutteLeCartelle(albero).ToList();
            // Threads add warnings in arbitrary order. Sorting makes the list repeatable.
            erroriPerRadice[i].Sort(StringComparer.CurrentCultureIgnoreCase);
            risultati.Add(new Risultato { Radice = Radici[i], Albero = albero, Errori = erroriPerRadice[i],
                Cartelle = cartelle, Tutti = cartelle.SelectMany(c => c.File).ToList() });
        }
        errori = erroriPerRadice.Count > 0 ? erroriPerRadice[^1] : new List<string>();
    }

    private void ScriviCifrato(List<Tuple<string, byte[]>> voci)
    {
        // I file si raccolgono in un archivio zip in memoria, che poi si cifra: su disco finisce solo il cifrato.
        byte[] compresso;
        using (MemoryStream ms = new MemoryStream())
        {
            // leaveOpen is true so the MemoryStream survives the archive's Dispose. The archive
            // must be disposed before ToArray, because the zip directory is written only at that
            // point.
            using (ZipArchive zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            {
                foreach (var v in voci)
                {
                    using (Stream s = zip.CreateEntry(v.Item1, CompressionLevel.Optimal).Open())
                        s.Write(v.Item2, 0, v.Item2.Length);
                }
            }
            compresso = ms.ToArray();
        }
        byte[] cifrato = Cifratura.Cifra(compresso, ChiavePubblica.Xml);
        // The file is written under a .tmp name and then moved. A failed write never leaves a
        // partial file under the .analisi name. An existing file is deleted first because
        // File.Move without overwrite throws if the target exists.
        string tmp = FileCifrato + ".tmp";
        File.WriteAllBytes(tmp, cifrato);
        if (File.Exists(FileCifrato)) File.Delete(FileCifrato);
        File.Move(tmp, FileCifrato);
    }

    // ------------------------------------------------------------------ ricerca e misura.

    private void Controlla()
    {
        if (Annulla) throw new AnnullataException();
    }

    /// <summary>Scansione in parallelo, ma attenti agli hard disk: lì a ogni accesso la testina va fino al punto giusto, e più richieste
    /// arrivano insieme più quel viaggio si allunga.</summary>
    private static int Paralleli(string cartella)
    {
        // Clamped to 4–16. Example: 2 cores gives 4, 32 cores gives 16.
        int cpu = Math.Max(4, Math.Min(16, Environment.ProcessorCount));
        try
        {
            if (cartella.StartsWith(@"\\")) return 16;   // su una cartella di rete ogni richiesta è un giro a parte
            string? radice = Path.GetPathRoot(Path.GetFullPath(cartella));
            // Roots that are not a drive letter (after the UNC check) use the CPU-based count.
            if (radice == null || radice.Length < 2 || radice[1] != ':') return cpu;
            if (new DriveInfo(radice).DriveType == DriveType.Network) return 16;
            // radice[..2] turns "D:\" into "D:", the form DiscoMeccanico expects.
            return DiscoMeccanico(radice[..2]) ? 4 : cpu;
        }
        catch { return cpu; }
    }

    /// <summary>True per un disco meccanico, false per uno a stato solido (SSD e simili) e quando la domanda a Windows non riesce.</summary>
    private static bool DiscoMeccanico(string lettera)
    {
        // Accesso 0: per interrogare il disco non serve il diritto di lettura.
        // L'indirizzo del disco è «\\.\D:»: la forma a cui Windows risponde a questa domanda.
        using (SafeFileHandle disco = CreateFile(@"\\.\" + lettera, 0u, 3, 0, 3, 0, 0))
        {
            // If the drive cannot be opened, it counts as not mechanical, so the CPU-based count
            // is used.
            if (disco.IsInvalid) return false;
            var richiesta = new STORAGE_PROPERTY_QUERY { PropertyId = 7, QueryType = 0 };
            // The answer counts only when the call succeeds. A failed call also gives false.
            return DeviceIoControl(disco, 0x002D1400, ref richiesta, Marshal.SizeOf(typeof(STORAGE_PROPERTY_QUERY)),
                out DEVICE_SEEK_PENALTY_DESCRIPTOR risposta, Marshal.SizeOf(typeof(DEVICE_SEEK_PENALTY_DESCRIPTOR)), out _, 0)
                   && risposta.IncursSeekPenalty != 0;
        }
    }

    /// <summary>Legge l'albero di una cartella con più thread che si spartiscono una coda di cartelle da leggere.</summary>
    private InfoCartella Scansiona(string radiceAss, List<string> err, List<Tuple<InfoFile, string>> daMisurare, int paralleli)
    {
        // The root's Relativo is "", so its children's paths start with their own name. Warnings
        // about the root itself show ".".
        var albero = new InfoCartella { Percorso = ".", Nome = radiceAss, Livello = 0 };
        var coda = new BlockingCollection<Lavoro>();
        // Starts at 1 for the root job. Each child is counted before it is queued, and a job is
        // counted down only in its finally, after its children. The count therefore reaches zero
        // only when no job is running or waiting, and CompleteAdding then ends every consumer
        // loop.
        int inSospeso = 1;              // i lavori che mancano ancora (contatore), per sapere quando la coda è finita
        Exception? guasto = null;       // l'ultimo guasto, per poterlo rialzare dopo l'unione dei fili

        coda.Add(new Lavoro { Cartella = albero, Assoluto = radiceAss, Relativo = "" });
        var fili = new List<Thread>();
        for (int i = 0; i < paralleli; i++)
        {
            int idx = i;
            // Each worker gets a 4 MB stack.
            var t = new Thread(() =>
            {
                foreach (Lavoro l in coda.GetConsumingEnumerable())
                {
                    try
                    {
                        // After a cancel or a failure, the remaining jobs are still taken off the
                        // queue but not read. The finally still counts each one down, so the
                        // counter reaches zero and every thread exits.
                        if (!Annulla && guasto == null)
                        {
                            foreach (Lavoro nuovo in LeggiCartella(l, err, daMisurare))
                            {
                                // The increment must come before coda.Add. If it came after,
                                // another thread could finish the last queued job, see zero and
                                // close the queue before this child is added.
                                Interlocked.Increment(ref inSospeso);
                                coda.Add(nuovo);
                            }
                        }
                    }
                    catch (Exception e) { guasto = e; }
                    finally { if (Interlocked.Decrement(ref inSospeso) == 0) coda.CompleteAdding(); }
                }
            }, 4 * 1024 * 1024) { IsBackground = true, Name = "Analisi cartelle " + idx };
            fili.Add(t); t.Start();
        }
        // All threads are joined before checking. A cancel is reported ahead of a failure, and a
        // failure is rethrown on the calling thread with its original exception as inner.
        foreach (var t in fili) t.Join();
        coda.Dispose();
        Controlla();
        if (guasto != null) throw new Exception(guasto.Message, guasto);
        return albero;
    }

    /// <summary>Legge una cartella: registra i suoi file e restituisce le sottocartelle ancora da leggere.</summary>
    private List<Lavoro> LeggiCartella(Lavoro l, List<string> err, List<Tuple<InfoFile, string>> daMisurare)
    {
        // Each InfoCartella is filled only by the one job that reads it, so its File and Sotto
        // lists need no lock. Only err and daMisurare are shared and locked.
        var corrente = l.Cartella;
        var sotto = new List<Lavoro>();
        Corrente = l.Assoluto;
        Interlocked.Increment(ref CartelleContate);
        var file = new List<FileInfo>();
        var cartelle = new List<DirectoryInfo>();
        try
        {
            foreach (FileSystemInfo e in new DirectoryInfo(l.Assoluto).EnumerateFileSystemInfos())
            {
                if (e is DirectoryInfo d) cartelle.Add(d);
                else file.Add((FileInfo)e);
            }
        }
        catch (Exception e)                     // cartella non leggibile
        {
            corrente.Errore = e.Message;
            lock (err) err.Add(corrente.Percorso + ": " + e.Message);
        }
        Interlocked.Add(ref Contati, file.Count);
        var misurabili = new List<Tuple<InfoFile, string>>();
        // Files and subfolders are sorted by name, so the tree, the CSV and the summaries come out
        // in the same order whichever thread reads a folder first.
        foreach (var fi in file.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            try
            {
                Interlocked.Add(ref ByteLetti, fi.Length);
                // The program itself and its own outputs are left out, so a results folder inside
                // a scanned root does not list itself.
                if (fi.FullName.Equals(percorsoEseguibile, StringComparison.OrdinalIgnoreCase)
                    || fi.FullName.Equals(FileTxt, StringComparison.OrdinalIgnoreCase)
                    || fi.FullName.Equals(FileCsv, StringComparison.OrdinalIgnoreCase)
                    || fi.FullName.Equals(FileCifrato, StringComparison.OrdinalIgnoreCase))
                    continue;
                var info = new InfoFile
                {
                    Percorso = l.Relativo == "" ? fi.Name : l.Relativo + "\\" + fi.Name,
                    Nome = fi.Name, Est = fi.Extension.ToLowerInvariant(), Byte = fi.Length,
                    Creato = fi.CreationTime, Modificato = fi.LastWriteTime
                };
                FileAttributes at = fi.Attributes;
                if ((at & FileAttributes.Hidden) != 0) info.Dettagli = "nascosto";
                // Together with Offline, these attribute bits mark a file as "solo nel cloud".
                // Such files are never put in daMisurare, so their content is not opened.
                if ((at & (FileAttributes.Offline | (FileAttributes)0x00400000 | (FileAttributes)0x00040000)) != 0)
                    info.Dettagli = info.Dettagli == "" ? "solo nel cloud" : info.Dettagli + ", solo nel cloud";
                else if (DaMisurare(info.Est, info.Byte)) misurabili.Add(Tuple.Create(info, fi.FullName));
                corrente.File.Add(info);
            }
            catch (Exception e) { lock (err) err.Add(Path.Combine(corrente.Percorso, fi.Name) + ": " + e.Message); }
        }
        // Measurable files are gathered locally and added under one lock per folder rather than
        // one per file.
        if (misurabili.Count > 0) lock (daMisurare) daMisurare.AddRange(misurabili);
        foreach (var d in cartelle.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            string rel = l.Relativo == "" ? d.Name : l.Relativo + "\\" + d.Name;
            if ((d.Attributes & FileAttributes.ReparsePoint) != 0)     // collegamento/giunzione: non si segue (si rischia di girare in tondo)
            {
                lock (err) err.Add(rel + ": collegamento, non seguito");
                continue;
            }
            var sub = new InfoCartella { Percorso = rel, Nome = d.Name, Livello = corrente.Livello + 1 };
            corrente.Sotto.Add(sub);
            sotto.Add(new Lavoro { Cartella = sub, Assoluto = d.FullName, Relativo = rel });
        }
        return sotto;
    }

    private static bool DaMisurare(string est, long byte_)
    {
        // Empty images are not measured. Presentations always are, whatever their size.
        if (estImmagini.Contains(est) && byte_ > 0) return true;
        if (est == ".pptx" || est == ".ppsx" || est == ".potx") return true;
        return est == ".key";
    }

    /// <summary>Le caratteristiche di un file: larghezza e altezza delle foto, diapositive ed elementi multimediali delle presentazioni.</summary>
    private static string Dettagli(string percorso, string est)
    {
        try
        {
            if (estImmagini.Contains(est))
            {
                using (FileStream f = new FileStream(percorso, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (Image img = Image.FromStream(f, false, false))   // senza convalidare i dati dell'immagine
                    return img.Width + "x" + img.Height + " px";
            }
            if (est == ".pptx" || est == ".ppsx" || est == ".potx")
            {
                using (ZipArchive z = ZipFile.OpenRead(percorso))
                {
                    // Only slide parts count. "ppt/slides/_rels/slide1.xml.rels" does not start
                    // with "ppt/slides/slide", so it is not counted.
                    int slide = z.Entries.Count(e => e.FullName.StartsWith("ppt/slides/slide", StringComparison.OrdinalIgnoreCase)
                                                     && e.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase));
                    int media = z.Entries.Count(e => e.FullName.StartsWith("ppt/media/", StringComparison.OrdinalIgnoreCase));
                    return slide + " diapositive, " + media + " elementi multimediali";
                }
            }
            if (est == ".key")
            {
                using (ZipArchive z = ZipFile.OpenRead(percorso))
                {
                    int slide = z.Entries.Count(e => e.FullName.StartsWith("Index/Slide", StringComparison.OrdinalIgnoreCase));
                    int media = z.Entries.Count(e => e.FullName.StartsWith("Data/", StringComparison.OrdinalIgnoreCase));
                    // When no Index/Slide entry exists, the slide part is omitted and only the
                    // media count is shown.
                    return (slide > 0 ? slide + " diapositive (circa), " : "") + media + " elementi multimediali";
                }
            }
        }
        catch { }
        return "";
    }

    /// <summary>Calcola per ogni cartella i byte e i file totali, sottocartelle comprese.</summary>
    private static void Totali(InfoCartella c)
    {
        // Totals are computed bottom-up. A folder's figures include every subfolder, so this must
        // run before any report reads ByteTotali or FileTotali.
        c.ByteTotali = c.File.Sum(f => f.Byte);
        c.FileTotali = c.File.Count;
        foreach (var s in c.Sotto)
        {
            Totali(s);
            c.ByteTotali += s.ByteTotali;
            c.FileTotali += s.FileTotali;
        }
    }

    /// <summary>
    /// Pre-order, with the root always first. Sezione relies on that root being in the list.
    /// </summary>
    private static IEnumerable<InfoCartella> TutteLeCartelle(InfoCartella c)
    {
        yield return c;
        foreach (var s in c.Sotto)
            foreach (var x in TutteLeCartelle(s)) yield return x;
    }

    /// <summary>La categoria di un file secondo la sua estensione, o «Altro».</summary>
    private static string Tipo(string est)
    {
        switch (est)
        {
            case ".jpg": case ".jpeg": case ".png": case ".heic": case ".heif": case ".tif": case ".tiff":
            case ".bmp": case ".gif": case ".webp": case ".raw": case ".cr2": case ".cr3": case ".nef": case ".arw":
            case ".dng": case ".psd": return "Foto/immagini";
            case ".mp4": case ".mov": case ".m4v": case ".avi": case ".mkv": case ".wmv": case ".mts": case ".3gp": case ".webm": return "Video";
            case ".pptx": case ".ppt": case ".key": case ".ppsx": case ".pps": case ".potx": case ".odp": return "Presentazioni";
            case ".pdf": return "PDF";
            case ".doc": case ".docx": case ".txt": case ".rtf": case ".pages": case ".odt": return "Documenti";
            case ".xls": case ".xlsx": case ".csv": case ".numbers": return "Fogli di calcolo";
            case ".stl": case ".obj": case ".ply": case ".dcm": case ".3mf": return "File 3D / dentali";
            case ".zip": case ".rar": case ".7z": return "Archivi";
            case ".mp3": case ".m4a": case ".wav": case ".aac": return "Audio";
            default: return "Altro";
        }
    }

    // ------------------------------------------------------------------ scrittura dei rapporti.

    private static string Linea() { return " " + new string('-', 40); }

    private string Rapporto(List<Risultato> risultati, TimeSpan durata)
    {
        var sb = new StringBuilder();
        string bordo = new string('=', 90);
        var tutti = risultati.SelectMany(r => r.Tutti).ToList();

        sb.AppendLine(bordo);
        sb.AppendLine(" ANALISI CARTELLE");
        sb.AppendLine(bordo);
        sb.AppendLine(" Computer            : " + Environment.MachineName + "  (" + NomeWindows() + ")");
        sb.AppendLine(" Utente Windows      : " + Environment.UserName);
        sb.AppendLine(" Data                : " + DateTime.Now.ToString("dd/MM/yyyy HH:mm", it));
        sb.AppendLine(" Durata analisi      : " + durata.TotalSeconds.ToString("N1", it) + " s");
        sb.AppendLine(" Cartelle analizzate : " + risultati.Count);
        for (int i = 0; i < risultati.Count; i++) sb.AppendLine("   " + (i + 1) + ". " + risultati[i].Radice);
        sb.AppendLine();

        if (risultati.Count > 1)
        {
            sb.AppendLine(bordo);
            sb.AppendLine(" RIEPILOGO GENERALE (tutte le cartelle insieme)");
            sb.AppendLine(bordo);
            sb.AppendLine(" File in tutto   : " + tutti.Count.ToString("N0", it));
            sb.AppendLine(" Spazio in tutto : " + Dimensione(tutti.Sum(f => f.Byte)));
            sb.AppendLine();
            sb.AppendLine(" PER CARTELLA");
            sb.AppendLine(Linea());
            for (int i = 0; i < risultati.Count; i++)
            {
                var r = risultati[i];
                sb.AppendLine(string.Format(it, " {0,2}. {1,10:N0} file  {2,12}   {3}", i + 1, r.Tutti.Count, Dimensione(r.Albero.ByteTotali), r.Radice));
            }
            sb.AppendLine();
            Categorie(sb, tutti);
            sb.AppendLine();
        }
        for (int i = 0; i < risultati.Count; i++)
        {
            sb.AppendLine(bordo);
            sb.AppendLine(risultati.Count > 1 ? " CARTELLA " + (i + 1) + " DI " + risultati.Count + ": " + risultati[i].Radice : " CARTELLA: " + risultati[i].Radice);
            sb.AppendLine(bordo);
            Sezione(sb, risultati[i]);
        }
        sb.AppendLine(bordo);
        sb.AppendLine(" Fine rapporto. L'elenco completo di tutti i file è nel file .csv con lo stesso nome.");
        return sb.ToString();
    }

    private static void Categorie(StringBuilder sb, List<InfoFile> tutti)
    {
        sb.AppendLine(" PER CATEGORIA");
        sb.AppendLine(Linea());
        foreach (var g in tutti.GroupBy(f => Tipo(f.Est)).OrderByDescending(g => g.Sum(f => f.Byte)))
            sb.AppendLine(string.Format(it, " {0,-22} {1,10:N0} file  {2,12}", g.Key, g.Count(), Dimensione(g.Sum(f => f.Byte))));
        sb.AppendLine();
        sb.AppendLine(" PER ESTENSIONE");
        sb.AppendLine(Linea());
        foreach (var g in tutti.GroupBy(f => f.Est == "" ? "(senza)" : f.Est).OrderByDescending(g => g.Count()))
            sb.AppendLine(string.Format(it, " {0,-12} {1,10:N0} file  {2,12}", g.Key, g.Count(), Dimensione(g.Sum(f => f.Byte))));
    }

    private static void Sezione(StringBuilder sb, Risultato r)
    {
        List<InfoFile> tutti = r.Tutti;
        InfoCartella albero = r.Albero;
        List<InfoCartella> cartelle = r.Cartelle;
        sb.AppendLine(" RIEPILOGO");
        sb.AppendLine(Linea());
        // Subtracts 1 to leave out the root.
        sb.AppendLine(" Cartelle (sottocartelle incluse) : " + (cartelle.Count - 1).ToString("N0", it));
        sb.AppendLine(" File                              : " + tutti.Count.ToString("N0", it));
        sb.AppendLine(" Spazio totale                     : " + Dimensione(albero.ByteTotali));
        // The list always holds at least the root, so Max always has a value.
        sb.AppendLine(" Profondità massima                : " + cartelle.Max(c => c.Livello) + " livelli");
        // A folder counts as empty only if it has no files in any subfolder either. The root is
        // excluded.
        sb.AppendLine(" Cartelle vuote                    : " + cartelle.Count(c => c.FileTotali == 0 && c.Livello > 0));
        if (tutti.Count > 0)
        {
            sb.AppendLine(" File più vecchio (modifica)       : " + tutti.Min(f => f.Modificato).ToString("dd/MM/yyyy", it));
            sb.AppendLine(" File più recente (modifica)       : " + tutti.Max(f => f.Modificato).ToString("dd/MM/yyyy", it));
            sb.AppendLine(" Percorso più lungo                : " + tutti.Max(f => (r.Radice + "\\" + f.Percorso).Length) + " caratteri");
        }
        sb.AppendLine();
        Categorie(sb, tutti);

        sb.AppendLine();
        var foto = tutti.Where(f => f.Dettagli.Contains(" px")).ToList();
        if (foto.Count > 0)
        {
            sb.AppendLine(" RISOLUZIONI DELLE FOTO (le più frequenti)");
            sb.AppendLine(Linea());
            // The resolution is picked out of the comma-separated Dettagli. "nascosto, 1920x1080
            // px" groups under "1920x1080 px".
            foreach (var g in foto.GroupBy(f => f.Dettagli.Split(',').First(p => p.Contains(" px")).Trim()).OrderByDescending(g => g.Count()).Take(15))
                sb.AppendLine(string.Format(it, " {0,-20} {1,8:N0} foto", g.Key, g.Count()));
            sb.AppendLine();
        }
        var pres = tutti.Where(f => Tipo(f.Est) == "Presentazioni").ToList();      // presentazioni: per riga nome, dimensione e dettagli
        if (pres.Count > 0)
        {
            sb.AppendLine(" PRESENTAZIONI TROVATE");
            sb.AppendLine(Linea());
            foreach (var p in pres.OrderBy(f => f.Percorso))
                sb.AppendLine(" " + p.Percorso + "  [" + Dimensione(p.Byte) + (p.Dettagli != "" ? ", " + p.Dettagli : "") + "]");
            sb.AppendLine();
        }
        if (tutti.Count > 0)
        {
            sb.AppendLine(" I 20 FILE PIÙ GRANDI");
            sb.AppendLine(Linea());
            foreach (var f in tutti.OrderByDescending(f => f.Byte).Take(20))
                sb.AppendLine(string.Format(it, " {0,12}  {1}", Dimensione(f.Byte), f.Percorso));
            sb.AppendLine();
        }
        // Per cartella: nome, quantità e, se presenti, le categorie dei file che contiene direttamente.
        sb.AppendLine(" CARTELLE (riassunto)");
        sb.AppendLine(Linea());
        foreach (var c in cartelle)
        {
            // Counts only the files directly inside the folder, not those in subfolders.
            string tipi = string.Join(", ", c.File.GroupBy(f => Tipo(f.Est)).OrderByDescending(g => g.Count()).Select(g => g.Count() + " " + g.Key.ToLower(it)));
            // The indent is 1 + 3 spaces per level. Level 2 starts at column 7.
            sb.AppendLine(new string(' ', 1 + c.Livello * 3) + (c.Livello == 0 ? "[radice]" : c.Nome + "\\")
                + "  — " + c.FileTotali.ToString("N0", it) + " file in tutto, " + Dimensione(c.ByteTotali) + (tipi != "" ? "  (qui: " + tipi + ")" : ""));
        }

        sb.AppendLine();
        sb.AppendLine(" STRUTTURA COMPLETA");
        sb.AppendLine(Linea());
        Albero(sb, albero, "", r.Radice);
        sb.AppendLine();

        if (r.Errori.Count > 0)
        {
            sb.AppendLine(" AVVISI (" + r.Errori.Count + ")");
            sb.AppendLine(Linea());
            foreach (string e in r.Errori) sb.AppendLine(" " + e);
            sb.AppendLine();
        }
    }

    private static void Albero(StringBuilder sb, InfoCartella c, string rientro, string radice)
    {
        // The header line is written only for the root. Deeper calls write just their children.
        if (c.Livello == 0) sb.AppendLine(" " + radice + "  (" + c.FileTotali.ToString("N0", it) + " file, " + Dimensione(c.ByteTotali) + ")");
        var voci = new List<object>();
        voci.AddRange(c.Sotto);
        voci.AddRange(c.File);
        for (int i = 0; i < voci.Count; i++)
        {
            bool ultima = i == voci.Count - 1;
            // Subfolders come before files. The last entry gets "└── " and its descendants get a
            // blank indent. The others continue the "│" line.
            string ramo = ultima ? "└── " : "├── ";
            if (voci[i] is InfoCartella d)
            {
                sb.AppendLine(" " + rientro + ramo + "[" + d.Nome + "]  (" + d.FileTotali.ToString("N0", it) + " file, " + Dimensione(d.ByteTotali) + ")" + (d.Errore != null ? "  !! " + d.Errore : ""));
                Albero(sb, d, rientro + (ultima ? "    " : "│   "), radice);
            }
            else
            {
                var f = (InfoFile)voci[i];
                sb.AppendLine(" " + rientro + ramo + f.Nome + "  " + Dimensione(f.Byte) + "  " + f.Modificato.ToString("dd/MM/yyyy", it) + (f.Dettagli != "" ? "  " + f.Dettagli : ""));
            }
        }
    }

    /// <summary>Elenco in CSV (separatore «;», quello che usa Excel in Italia).</summary>
    private static string Csv(List<Risultato> risultati)
    {
        var sb = new StringBuilder();
        // Every text field is quoted with doubled inner quotes, so a ';' or '"' in a name stays
        // inside its field. Bytes use the invariant culture, so no thousands separators appear.
        sb.AppendLine("cartella_analizzata;percorso;sottocartella;nome;estensione;categoria;byte;dimensione;creato;modificato;dettagli");
        foreach (var r in risultati)
            foreach (var c in r.Cartelle)
                foreach (var f in c.File)
                    sb.AppendLine(string.Join(";", new[] {
                        Cella(r.Radice), Cella(f.Percorso), Cella(c.Percorso), Cella(f.Nome), Cella(f.Est), Cella(Tipo(f.Est)), f.Byte.ToString(CultureInfo.InvariantCulture),
                        Cella(Dimensione(f.Byte)), f.Creato.ToString("yyyy-MM-dd HH:mm"), f.Modificato.ToString("yyyy-MM-dd HH:mm"), Cella(f.Dettagli) }));
        return sb.ToString();
    }

    internal static string NomeWindows()
    {
        try
        {
            // A missing key makes rk null, and the resulting exception falls into the catch.
            using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                string nome = (string)rk.GetValue("ProductName", "Windows");
                string compilazione = (string)rk.GetValue("CurrentBuildNumber", "");
                // Build 22000 or later keeps the "Windows 10" ProductName. Example: "Windows 10
                // Pro" at build 22631 gives "Windows 11 Pro build 22631".
                if (int.TryParse(compilazione, out int n) && n >= 22000) nome = nome.Replace("Windows 10", "Windows 11");
                return nome + " build " + compilazione;
            }
        }
        catch { return Environment.OSVersion.VersionString; }
    }

    internal static string Cella(string? s) { return "\"" + (s ?? "").Replace("\"", "\"\"") + "\""; }

    public static string Dimensione(long b)
    {
        // Binary units in it-IT format. Examples: 1023 gives "1023 B", 2048 gives "2 KB",
        // 5,000,000 gives "4,8 MB".
        if (b < 1024) return b + " B";
        if (b < 1024L * 1024) return (b / 1024.0).ToString("N0", it) + " KB";
        if (b < 1024L * 1024 * 1024) return (b / 1024.0 / 1024).ToString("N1", it) + " MB";
        return (b / 1024.0 / 1024 / 1024).ToString("N2", it) + " GB";
    }

    /// <summary>I suffissi (_rete/_pc/_questionario/_riepilogo) dei file accessori che portano lo stesso nome del .analisi.</summary>
    public static readonly string[] Suffissi = { "_rete_dispositivi", "_pc_programmi", "_questionario", "_riepilogo", "_rete", "_pc" };
}
