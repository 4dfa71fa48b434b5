using System.Security.Cryptography;
using System.Text;

namespace Torvizo.Desktop;

/// <summary>
/// La chiave privata che firma i comandi ai PC (comandi.pem, EC P-256): tenuta su questo PC cifrata
/// per l'utente di Windows e sotto il PIN, come la chiave delle analisi. Il PIN si chiede al primo
/// comando di ogni mezz'ora: per quel tempo la chiave resta aperta in memoria.
/// </summary>
internal static class CommandKey
{
    private static readonly TimeSpan OpenFor = TimeSpan.FromMinutes(30);
    private static string? _pem;
    private static DateTime _until;

    private static string KeyPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TorvizoHelper", "chiave-comandi.bin");

    public static bool Available => File.Exists(KeyPath);

    /// <summary>Importa la chiave dal file PEM e la tiene sotto il PIN; il testo dell'errore, o null.</summary>
    public static string? Import(string pemPath, string pin)
    {
        try
        {
            var pem = File.ReadAllText(pemPath);
            // Si prova a leggerla: un file che non è una chiave EC privata non si importa.
            using (var key = Torvizo.Shared.ECDsa.Create())
                key.ImportFromPem(pem);
            Directory.CreateDirectory(Path.GetDirectoryName(KeyPath)!);
            File.WriteAllBytes(KeyPath, AnalysisKey.Seal(Encoding.UTF8.GetBytes(pem), pin));
            _pem = null;
            return null;
        }
        catch (Exception ex)
        {
            return "Chiave non importata: " + ex.Message;
        }
    }

    /// <summary>La chiave per firmare (da chiudere dopo l'uso), o null se il PIN è annullato o sbagliato.</summary>
    public static Torvizo.Shared.ECDsa? Unlock(IWin32Window? owner)
    {
        if (_pem is not null && DateTime.UtcNow < _until)
            return FromPem(_pem);
        var pin = PinDialog.Ask(owner, "PIN dei comandi", "Il PIN che protegge la chiave dei comandi su questo PC.");
        if (pin is null)
            return null;
        var key = Unlock(pin);
        if (key is null)
            MessageBox.Show(owner, "PIN sbagliato. Se lo hai dimenticato, reimporta la chiave (comandi.pem).",
                "Chiave dei comandi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return key;
    }

    /// <summary>Apre la chiave con il PIN dato e la tiene aperta per mezz'ora; null se il PIN è sbagliato.</summary>
    internal static Torvizo.Shared.ECDsa? Unlock(string pin)
    {
        try
        {
            _pem = Encoding.UTF8.GetString(AnalysisKey.Unseal(File.ReadAllBytes(KeyPath), pin));
        }
        catch (CryptographicException)
        {
            return null;
        }
        _until = DateTime.UtcNow + OpenFor;
        return FromPem(_pem);
    }

    private static Torvizo.Shared.ECDsa FromPem(string pem)
    {
        var key = Torvizo.Shared.ECDsa.Create();
        key.ImportFromPem(pem);
        return key;
    }
}
