using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Torvizo.Shared;

/// <summary>Firma dei comandi remoti con ECDSA P-256.
///
/// La chiave privata non sta qui: la possiede solo chi firma.
///
/// Chi eseguirà il comando controlla la firma con la <see cref="PublicKeyBase64"/>
/// e controlla che riguardi il suo dispositivo.</summary>
public static class CommandSigning
{
    public const string PublicKeyBase64 = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEthFY9Gb48ENsQhsXbJW33vV1QPnHxEw5OWFzg7z5TJYM3ufHV99bNFiY/rgzBEUjiPmD3FWNKvcxSowPmR1/5g==";
    public const string Tag = "torvizo-helper-comando-v1";

    /// <summary>Un comando vale al massimo una settimana: più tardi non si esegue.
    /// Chi genera comandi nella rete non può scriverne uno che valga per
    /// sempre (o per un anno): deve fissare una scadenza, e da quel punto il
    /// comando è firmato e non più estendibile.</summary>
    public static readonly TimeSpan MaxValidity = TimeSpan.FromDays(7);

    /// <summary>
    /// Exactly 32 lowercase hex characters; uppercase is rejected, so an Id has a single spelling
    /// in the signed text.
    /// </summary>
    public static bool ValidId(string? id) =>
        id is { Length: 32 } && id.All(c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f'));

    /// <summary>Testo firmato: comprende il nome (non si può cambiare il tipo di
    /// comando senza farlo rifiutare), il dispositivo (non si replica su un
    /// altro PC), la scadenza (non si prolunga) e ogni parametro (non ci si
    /// aggiunge nulla). I valori sono in base64 per evitare ambiguità con
    /// separatori scelti male.</summary>
    public static string SigningText(RemoteCommand c)
    {
        // Sorting by ordinal key makes the text independent of dictionary order. Base64 of keys
        // and values stops "=", ";" or newlines inside a value from producing a different split.
        var args = c.Args.OrderBy(a => a.Key, StringComparer.Ordinal)
            .Select(a => $"{ToBase64(a.Key)}={ToBase64(a.Value)}");
        // Times enter as whole Unix seconds, so sub-second parts of CreatedAt and ExpiresAt are
        // not covered by the signature.
        return string.Join("\n", new object[]
        {
            Tag, c.Id, c.DeviceId, c.Kind, c.CreatedAt.ToUnixTimeSeconds(),
            c.ExpiresAt.ToUnixTimeSeconds(), string.Join(";", args),
        });
    }

    /// <summary>Firma il comando con la chiave privata indicata.</summary>
    public static RemoteCommand Sign(RemoteCommand c, ECDsa privateKey)
    {
        var s = privateKey.SignData(Encoding.UTF8.GetBytes(SigningText(c)), HashAlgorithmName.SHA256);
        return c with { Signature = Convert.ToBase64String(s) };
    }

    public static string? Verify(RemoteCommand c, string myDeviceId, DateTimeOffset now,
        string publicKeyBase64 = PublicKeyBase64)
    {
        // Null fields are rejected first because SigningText and the comparisons below would throw
        // on them.
        if (!ValidId(c.Id) || c.Args == null || c.Kind == null || c.DeviceId == null
            || c.Signature == null || c.Args.Any(a => a.Key == null || a.Value == null))
            return "comando malformato";
        if (c.DeviceId != myDeviceId) return "comando per un altro PC";
        // Un comando vale al massimo una settimana: chi genera comandi nella
        // rete non può scriverne uno che valga per sempre.
        if (c.ExpiresAt - c.CreatedAt > MaxValidity || c.ExpiresAt < c.CreatedAt)
            return "durata del comando non valida";
        // Accepted up to one day past ExpiresAt and up to one day before CreatedAt, so a device
        // clock off by less than a day still works.
        if (now > c.ExpiresAt.AddDays(1) || now < c.CreatedAt.AddDays(-1)) return "comando scaduto";
        try
        {
            using var ecdsa = ECDsa.Create();
            // Bad base64 in the key or the signature raises FormatException, which is caught below
            // as an invalid signature.
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64), out _);
            if (!ecdsa.VerifyData(Encoding.UTF8.GetBytes(SigningText(c)),
                    Convert.FromBase64String(c.Signature), HashAlgorithmName.SHA256))
                return "firma non valida";
        }
        catch (Exception e) when (e is FormatException or CryptographicException)
        {
            return "firma non valida";
        }
        // Vale anche quello che direbbe validare in locale.
        return CommandKinds.Validate(c);
    }

    internal static string ToBase64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
}
