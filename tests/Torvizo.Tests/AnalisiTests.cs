using System.Security.Cryptography;
using System.Text;

namespace Torvizo.Tests;

public class AnalisiTests : IDisposable
{
    // La chiave di prova: l'analisi si cifra per lei al posto di quella del produttore.
    static readonly RSACryptoServiceProvider TestKey = new(2048);
    readonly string _dir = Path.Combine(Path.GetTempPath(), "analisi-test-" + Guid.NewGuid().ToString("N"));
    readonly string _makerKey = ChiavePubblica.Xml;

    public AnalisiTests()
    {
        Directory.CreateDirectory(Path.Combine(_dir, "cartella", "sotto"));
        File.WriteAllText(Path.Combine(_dir, "cartella", "lettera.txt"), "ciao");
        File.WriteAllBytes(Path.Combine(_dir, "cartella", "sotto", "conti.xlsx"), new byte[3000]);
        Directory.CreateDirectory(Path.Combine(_dir, "esiti"));
        ChiavePubblica.Xml = TestKey.ToXmlString(false);
    }

    public void Dispose()
    {
        ChiavePubblica.Xml = _makerKey;
        Directory.Delete(_dir, true);
    }

    [Fact]
    public void AnalysisOfAFolderOpensWithEveryPart()
    {
        var analisi = new Analisi([Path.Combine(_dir, "cartella")], Path.Combine(_dir, "esiti"), false, true,
            new Dictionary<string, string> { ["Fate il backup?"] = "No" });
        analisi.Esegui();
        Assert.Null(analisi.Errore);
        Assert.False(analisi.Annullata);
        var file = Assert.Single(analisi.FileCreati);
        Assert.Equal("CLAN1", Encoding.ASCII.GetString(File.ReadAllBytes(file), 0, 5));

        // Lo zip in chiaro porta i nomi delle voci.
        var zip = Encoding.UTF8.GetString(Cifratura.Decifra(File.ReadAllBytes(file), TestKey));
        var name = Path.GetFileNameWithoutExtension(file);
        foreach (var part in new[] { ".csv", ".txt", "_pc.txt", "_pc_programmi.csv", "_questionario.txt", "_riepilogo.ini" })
            Assert.Contains(name + part, zip);
        Assert.DoesNotContain(name + "_rete.txt", zip);
    }

    [Fact]
    public void AnalysisFileFromAnotherKeyDoesNotOpen()
    {
        var other = new RSACryptoServiceProvider(1024);
        var file = Cifratura.Cifra(Encoding.UTF8.GetBytes("segreto"), other.ToXmlString(false));
        Assert.Equal("segreto", Encoding.UTF8.GetString(Cifratura.Decifra(file, other)));
        Assert.ThrowsAny<CryptographicException>(() => Cifratura.Decifra(file, TestKey));
        file[file.Length - 1] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => Cifratura.Decifra(file, other));
        Assert.Throws<InvalidDataException>(() => Cifratura.Decifra(Encoding.ASCII.GetBytes("PK\x03\x04 non cifrato"), other));
    }

    [Fact]
    public void NetworkScanStopsWhenCancelled()
    {
        // Si annulla al primo messaggio: nessun ping parte verso altri indirizzi.
        var stop = false;
        var rete = new Rete(() => stop, _ => stop = true);
        var watch = System.Diagnostics.Stopwatch.StartNew();
        Assert.Throws<OperationCanceledException>(() => rete.Esegui());
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(20));
        Assert.Equal(0, rete.DispositiviTrovati);
    }
}
