/*
 * Tests the building, encryption, opening and merging of analyses. The constructor builds a folder
 * tree with a small text file and a 3000-byte spreadsheet in a subfolder. It also points
 * ChiavePubblica.Xml at the public half of TestKey and XDG_CONFIG_HOME at a folder of the test,
 * and Dispose restores both and deletes everything. An analysis file starts with "CLAN1" and opens
 * only after ImportTestKey has stored the private key under the passphrase "12345678".
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Torvizo.Desktop;
using Torvizo.Shared;

namespace Torvizo.Tests;

// La chiave delle analisi va in XDG_CONFIG_HOME (l'ApplicationData di Mono), qui una cartella della prova.
[Collection("HOME")]
public class AnalisiTests : IDisposable
{
    // La chiave di prova: l'analisi si cifra per lei al posto di quella del produttore.
    static readonly RSACryptoServiceProvider TestKey = new(2048);
    readonly string _dir = Path.Combine(Path.GetTempPath(), "analisi-test-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// ChiavePubblica.Xml is static and shared, so its value is kept here for Dispose to restore.
    /// </summary>
    readonly string _makerKey = ChiavePubblica.Xml;
    /// <summary>
    /// It may be null; SetEnvironmentVariable with null removes the variable again in Dispose.
    /// </summary>
    readonly string? _config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public AnalisiTests()
    {
        Directory.CreateDirectory(Path.Combine(_dir, "cartella", "sotto"));
        File.WriteAllText(Path.Combine(_dir, "cartella", "lettera.txt"), "ciao");
        File.WriteAllBytes(Path.Combine(_dir, "cartella", "sotto", "conti.xlsx"), new byte[3000]);
        Directory.CreateDirectory(Path.Combine(_dir, "esiti"));
        ChiavePubblica.Xml = TestKey.ToXmlString(false);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_dir, "config"));
    }

    public void Dispose()
    {
        ChiavePubblica.Xml = _makerKey;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _config);
        Directory.Delete(_dir, true);
    }

    void ImportTestKey()
    {
        // ToXmlString(true) includes the private key. Import returns null on success, and Open
        // later needs the same passphrase.
        File.WriteAllText(Path.Combine(_dir, "chiave.xml"), TestKey.ToXmlString(true));
        Assert.Null(AnalysisKey.Import(Path.Combine(_dir, "chiave.xml"), "12345678"));
    }

    // Come la lancia il servizio: la richiesta in JSON, l'esito in fine.txt della cartella.
    string RunHere(string json, string name, int code)
    {
        // Each call uses its own subfolder. The exit code is checked, and fine.txt holds "ok|"
        // followed by the file path, or "errore|" followed by a message.
        var folder = Path.Combine(_dir, name);
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "richiesta.json"), json);
        Assert.Equal(code, AnalysisRunner.RunHere(Path.Combine(folder, "richiesta.json"), folder));
        return File.ReadAllText(Path.Combine(folder, "fine.txt"));
    }

    /// <summary>
    /// A request for the test folder only, with no network and no PC data, which must end with code
    /// 0.
    /// </summary>
    string RunHere(string name) =>
        RunHere(JsonSerializer.Serialize(new AnalysisRequest([Path.Combine(_dir, "cartella")], false, false)), name, 0);

    [Fact]
    public void AnalysisOfAFolderOpensWithEveryPart()
    {
        var analisi = new Analisi([Path.Combine(_dir, "cartella")], Path.Combine(_dir, "esiti"), false, true,
            new Dictionary<string, string> { ["Fate il backup?"] = "No" });
        analisi.Esegui();
        Assert.Null(analisi.Errore);
        Assert.False(analisi.Annullata);
        var file = Assert.Single(analisi.FileCreati);
        // Files begin with the five ASCII bytes "CLAN1".
        Assert.Equal("CLAN1", Encoding.ASCII.GetString(File.ReadAllBytes(file), 0, 5));

        File.WriteAllText(Path.Combine(_dir, "chiave.xml"), TestKey.ToXmlString(false));
        // A key without its private part is refused: Import returns something instead of null.
        Assert.NotNull(AnalysisKey.Import(Path.Combine(_dir, "chiave.xml"), "12345678"));
        ImportTestKey();
        Assert.StartsWith(Path.Combine(_dir, "config"), AnalysisKey.Folder);
        // With the wrong passphrase Open returns null.
        Assert.Null(AnalysisKey.Open(file, "87654321"));

        var parts = AnalysisKey.Open(file, "12345678")!;
        var name = Path.GetFileNameWithoutExtension(file);
        // Part names are the file name plus a suffix, and Substring drops the name. The ordinal
        // sort puts ".csv" and ".txt" before the "_" suffixes because '.' comes before '_'.
        Assert.Equal(new[] { ".csv", ".txt", "_pc.txt", "_pc_programmi.csv", "_questionario.txt", "_riepilogo.ini" },
            parts.Keys.Select(k => k.Substring(name.Length)).OrderBy(k => k, StringComparer.Ordinal));
        Assert.Contains("lettera.txt", parts[name + ".txt"]);
        // Paths in the csv part use a backslash, even on other systems.
        Assert.Contains(@"sotto\conti.xlsx", parts[name + ".csv"]);
        Assert.StartsWith("categoria;programma", parts[name + "_pc_programmi.csv"]);
        Assert.Contains("Fate il backup?", parts[name + "_questionario.txt"]);
        // The summary ends its lines with CRLF, and the "\n" before "nome=" makes the key start a
        // line.
        Assert.Contains("\nnome=" + Environment.MachineName + "\r\n", parts[name + "_riepilogo.ini"]);
        Assert.Contains("contenuto=cartelle, pc", parts[name + "_riepilogo.ini"]);
        // The RAM value is digits with "." or "," followed by " GB".
        Assert.Matches(@"\nram=[0-9.,]+ GB\r\n", parts[name + "_riepilogo.ini"]);

        // Il visore ne fa una scheda per parte.
        using var viewer = new AnalysisViewerForm(parts, file);
        Assert.Equal(new[] { "Riepilogo", "PC", "Programmi", "Cartelle", "File", "Questionario" },
            viewer.Controls.OfType<TabControl>().Single().TabPages.Cast<TabPage>().Select(t => t.Text));
    }

    [Fact]
    public void AnalysisFileFromAnotherKeyDoesNotOpen()
    {
        var other = new RSACryptoServiceProvider(1024);
        var file = Cifratura.Cifra(Encoding.UTF8.GetBytes("segreto"), other.ToXmlString(false));
        Assert.Equal("segreto", Encoding.UTF8.GetString(Cifratura.Decifra(file, other)));
        // Data encrypted for another key fails to decrypt with TestKey.
        Assert.ThrowsAny<CryptographicException>(() => Cifratura.Decifra(file, TestKey));
        // Flipping the lowest bit of the last byte makes decryption fail even with the right key.
        file[file.Length - 1] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => Cifratura.Decifra(file, other));
        // Plain data that starts with the ZIP signature is rejected as InvalidDataException rather
        // than treated as ciphertext.
        Assert.Throws<InvalidDataException>(() => Cifratura.Decifra(Encoding.ASCII.GetBytes("PK\x03\x04 non cifrato"), other));
    }

    [Fact]
    public void NetworkScanStopsWhenCancelled()
    {
        // Si annulla al primo messaggio: nessun ping parte verso altri indirizzi.
        var stop = false;
        // The second delegate receives every message and sets stop, and the first one is the
        // cancel check, so the scan stops after its first message.
        var rete = new Rete(() => stop, _ => stop = true);
        var watch = System.Diagnostics.Stopwatch.StartNew();
        Assert.Throws<OperationCanceledException>(() => rete.Esegui());
        // Cancelling must end the scan within 20 s and leave no devices counted.
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(20));
        Assert.Equal(0, rete.DispositiviTrovati);
    }

    [Fact]
    public void RunHereWritesTheAnalysisOfTheRequestedFolder()
    {
        var done = RunHere("uno");
        Assert.StartsWith("ok|", done);
        // Substring(3) drops the "ok|" prefix.
        var file = done.Substring(3);
        Assert.Equal(Path.Combine(_dir, "uno"), Path.GetDirectoryName(file));
        Assert.Equal("CLAN1", Encoding.ASCII.GetString(File.ReadAllBytes(file), 0, 5));
        // Progress is written to avanzamento.txt next to the result.
        Assert.Contains("Ricerca dei file", File.ReadAllText(Path.Combine(_dir, "uno", "avanzamento.txt")));
    }

    [Theory]
    [InlineData("{\"Cartelle\":[],\"Rete\":false,\"Pc\":false}", "errore|Richiesta non valida.")]
    [InlineData("non è una richiesta", "errore|")]
    public void RunHereRefusesAnInvalidRequest(string json, string done)
    {
        Assert.StartsWith(done, RunHere(json, "errata", 1));
        // A refused request writes no .analisi file.
        Assert.Empty(Directory.GetFiles(Path.Combine(_dir, "errata"), "*.analisi"));
    }

    [Fact]
    public void MergeOfTwoAnalysesNamesBothPcs()
    {
        var first = RunHere("uno").Substring(3);
        var second = RunHere("due").Substring(3);
        ImportTestKey();
        var a = AnalysisKey.Open(first, "12345678")!;
        var b = AnalysisKey.Open(second, "12345678")!;
        // Il secondo PC è la stessa macchina con un altro nome nel riepilogo.
        var ini = b.Keys.Single(k => k.EndsWith("_riepilogo.ini"));
        // Only the name in the second analysis's summary changes, so the merge sees two different
        // PCs.
        b[ini] = b[ini].Replace("nome=" + Environment.MachineName, "nome=ALTRO-PC");

        // Writes into esiti and returns the written paths; exactly one report is expected.
        var written = AnalysisViewerForm.Merge([Tuple.Create(first, a), Tuple.Create(second, b)], Path.Combine(_dir, "esiti"));
        var report = File.ReadAllText(Assert.Single(written));
        Assert.Contains("RAPPORTO UNICO DI 2 ANALISI", report);
        // Each PC appears in the report as "●", then its name and a space.
        Assert.Contains("● " + Environment.MachineName + " ", report);
        Assert.Contains("● ALTRO-PC ", report);
    }
}
