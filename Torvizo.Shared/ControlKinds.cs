namespace Torvizo.Shared;

// Tipi dei messaggi COMANDO (canale di CONTROLLO) e del canale DATI. Sono stringhe, così ogni peer
// conosce i dettagli del proprio payload e può restare stabile tra versioni.
public static class ControlKinds
{
    /// <summary>
    /// These strings are what travels on the wire. Changing a value breaks peers that still use the
    /// old one.
    /// </summary>
    public const string Clipboard = "appunti";
    public const string SelectMonitor = "monitor";
    public const string MonitorInfo = "monitor-info";

    // Identità del dispositivo controllato: se è Android il tecnico usa i pulsanti Indietro/Home/App
    // (una telecamera non vede i tasti di sistema), altrimenti li nasconde.
    public const string DeviceInfo = "device-info";

    // L'helper annuncia le funzioni che sa eseguire: il programma gira anche su macchine vecchie e
    // diverse tra loro, e questo permette di nascondere ciò che il dispositivo remoto non offre.
    public const string Capabilities = "capacita";

    // Qualità e velocità dell'immagine che il tecnico chiede all'helper.
    public const string Quality = "qualita";
    public const string AndroidBack = "android-back";
    public const string AndroidHome = "android-home";
    public const string AndroidRecents = "android-recents";

    // Riparazione avviata dal tecnico dalla finestra salute del PC: l'helper esegue comandi
    // prefissati, mai testo libero del server, e ne restituisce l'esito.
    public const string CommandRun = "comando-esegui";
    public const string CommandDone = "comando-esito";
    /// <summary>
    /// The capability names are announced through Capabilities, and the technician hides a feature
    /// when its name is absent.
    /// </summary>
    public const string CommandsCapability = "comandi";
    public const string AnalysisStart = "analisi-avvia";
    public const string AnalysisProgress = "analisi-stato";
    public const string AnalysisDone = "analisi-pronta";
    public const string AnalysisCapability = "analisi";
    public const int MaxClipboardLength = 200000;

    public const string FileOffer = "file-offerta";
    public const string FileChunk = "file-pezzo";
    public const string FileAck = "file-ricevuto";
    public const string FileDone = "file-fine";
    public const string FileResult = "file-esito";
    public const string FileCancel = "file-annulla";

    // Lato helper: il tecnico interroga i percorsi in whitelist e ne scarica singoli file passando
    // dalla relay, così l'helper non apre mai porte in entrata. FilePart porta un file GRANDE a
    // parti da 8 MiB, con al massimo R2Window parti in volo.
    public const string FileList = "file-elenco";
    public const string FileGet = "file-scarica";
    public const string FilePart = "file-parte";
    /// <summary>
    /// With R2Window, at most 6 × 8 MiB = 48 MiB of parts are in flight.
    /// </summary>
    public const int R2PartBytes = 8 * 1024 * 1024;
    public const int R2Window = 6;

    // Un file a pezzi viaggia dentro messaggi piccoli: pezzi troppo grandi mandano in tilt proprio
    // i PC che stiamo riparando. Il tetto per file è 4 GiB.
    public const int FileChunkBytes = 96 * 1024;
    /// <summary>
    /// At most 8 × 96 KiB = 768 KiB of chunks are in flight per file.
    /// </summary>
    public const int FileWindow = 8;
    /// <summary>
    /// 4 GiB is 4,294,967,296 bytes, which is above int.MaxValue. That is why the constant is a
    /// long built from 4L.
    /// </summary>
    public const long MaxFileBytes = 4L * 1024 * 1024 * 1024;
}
