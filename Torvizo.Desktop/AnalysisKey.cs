using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Torvizo.Shared;

namespace Torvizo.Desktop;

/// <summary>
/// La chiave privata delle analisi (RSA, in XML) che apre i file .analisi: tenuta su questo PC cifrata per l'utente di
/// Windows e sotto il PIN. La prima volta si importa dal file della chiave.
/// </summary>
internal static class AnalysisKey
{
    private const int Iterations = 200_000;

    private static string Home => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TorvizoHelper");

    /// <summary>Dove si tengono le analisi del tecnico.</summary>
    public static string Folder => Path.Combine(Home, "analisi");

    private static string KeyPath => Path.Combine(Home, "chiave-analisi.bin");

    /// <summary>Le parti dell'analisi (nome → testo), o null se il PIN è annullato o sbagliato.</summary>
    public static Dictionary<string, string>? Open(IWin32Window owner, string path)
    {
        if (!File.Exists(KeyPath) && !Import(owner))
            return null;
        var pin = PinDialog.Ask(owner, "PIN delle analisi", "Il PIN che protegge la chiave delle analisi su questo PC.", confirm: false);
        if (pin is null)
            return null;
        var parts = Open(path, pin);
        if (parts is null)
            MessageBox.Show(owner, "PIN sbagliato. Se lo hai dimenticato, cancella " + KeyPath + " e reimporta la chiave.",
                "Analisi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return parts;
    }

    /// <summary>Apre l'analisi con il PIN dato; null se il PIN è sbagliato.</summary>
    internal static Dictionary<string, string>? Open(string path, string pin)
    {
        var file = File.ReadAllBytes(path);
        string xml;
        try
        {
            xml = Encoding.UTF8.GetString(Unseal(File.ReadAllBytes(KeyPath), pin));
        }
        catch (CryptographicException)
        {
            return null;
        }
        using var key = new RSACryptoServiceProvider();
        key.FromXmlString(xml);
        using var zip = new ZipArchive(new MemoryStream(Cifratura.Decifra(file, key)));
        // StreamReader toglie il BOM con cui Analisi scrive ogni parte.
        return zip.Entries.ToDictionary(e => e.FullName, e =>
        {
            using var reader = new StreamReader(e.Open(), Encoding.UTF8);
            return reader.ReadToEnd();
        });
    }

    private static bool Import(IWin32Window owner)
    {
        if (MessageBox.Show(owner,
            "Per aprire le analisi serve la chiave delle analisi (il file .xml con la chiave privata).\n\nLa importo adesso?",
            "Chiave delle analisi", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return false;
        using var dialog = new OpenFileDialog { Filter = "Chiave delle analisi (*.xml)|*.xml", Title = "Chiave delle analisi" };
        if (dialog.ShowDialog(owner) != DialogResult.OK)
            return false;
        var pin = PinDialog.Ask(owner, "PIN delle analisi",
            "Scegli un PIN di almeno 8 caratteri: lo chiederò a ogni analisi che apri. Se lo dimentichi basta reimportare la chiave.", confirm: true);
        if (pin is null)
            return false;
        var error = Import(dialog.FileName, pin);
        if (error is not null)
            MessageBox.Show(owner, error, "Chiave delle analisi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return error is null;
    }

    /// <summary>Importa la chiave privata dal file XML e la tiene sotto il PIN; il testo dell'errore, o null.</summary>
    internal static string? Import(string keyFile, string pin)
    {
        try
        {
            using var key = new RSACryptoServiceProvider();
            key.FromXmlString(File.ReadAllText(keyFile));
            if (key.PublicOnly)
                return "Il file contiene solo la chiave pubblica: serve quella privata.";
            Directory.CreateDirectory(Home);
            File.WriteAllBytes(KeyPath, Seal(Encoding.UTF8.GetBytes(key.ToXmlString(true)), pin));
            return null;
        }
        catch (Exception ex)
        {
            return "Chiave non importata: " + ex.Message;
        }
    }

    /// <summary>Cifra un segreto sotto il PIN (AES-GCM con la chiave tratta dal PIN), poi per l'utente di Windows.</summary>
    // sale (16) | nonce (12) | tag (16) | segreto cifrato
    internal static byte[] Seal(byte[] secret, string pin)
    {
        var data = new byte[44 + secret.Length];
        using (var random = RandomNumberGenerator.Create())
            random.GetBytes(data, 0, 28);
        using (var aes = new AesGcm(UnattendedCrypto.DeriveKey(pin, data.AsSpan(0, 16).ToArray(), Iterations), 16))
            aes.Encrypt(data.AsSpan(16, 12), secret, data.AsSpan(44), data.AsSpan(28, 16));
        return ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
    }

    /// <summary>Il contrario di Seal: CryptographicException se il PIN è sbagliato o il file è di un altro utente.</summary>
    internal static byte[] Unseal(byte[] stored, string pin)
    {
        var data = ProtectedData.Unprotect(stored, null, DataProtectionScope.CurrentUser);
        if (data.Length < 44)
            throw new CryptographicException("Chiave rovinata.");
        var secret = new byte[data.Length - 44];
        using (var aes = new AesGcm(UnattendedCrypto.DeriveKey(pin, data.AsSpan(0, 16).ToArray(), Iterations), 16))
            aes.Decrypt(data.AsSpan(16, 12), data.AsSpan(44), data.AsSpan(28, 16), secret);
        return secret;
    }
}
