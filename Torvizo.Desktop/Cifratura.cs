using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Torvizo.Desktop;

/// <summary>
/// Il formato del file .analisi: «CLAN1», la chiave AES (nuova per ogni file) sigillata con la chiave RSA pubblica (OAEP),
/// poi nonce, tag e dati cifrati con AES-GCM.
/// </summary>
// <Formato>
// "CLAN1" | 2 byte: lunghezza della chiave sigillata | chiave sigillata | 12 byte nonce | 16 byte tag | dati cifrati
// </Formato>
internal static class Cifratura
{
    private const string Firma = "CLAN1";

    /// <summary>Cifra i dati per chi possiede la chiave privata corrispondente a quella pubblica indicata (XML di RSA).</summary>
    public static byte[] Cifra(byte[] dati, string chiavePubblicaXml)
    {
        byte[] chiave = new byte[32], nonce = new byte[12], tag = new byte[16], cifrati = new byte[dati.Length];
        using (var caso = RandomNumberGenerator.Create()) { caso.GetBytes(chiave); caso.GetBytes(nonce); }
        using (var aes = new AesGcm(chiave, 16)) aes.Encrypt(nonce, dati, cifrati, tag);
        byte[] sigillata;
        using (var rsa = new RSACryptoServiceProvider())
        {
            rsa.FromXmlString(chiavePubblicaXml);
            sigillata = rsa.Encrypt(chiave, true);
        }
        var ms = new MemoryStream();
        ms.Write(Encoding.ASCII.GetBytes(Firma), 0, Firma.Length);
        ms.WriteByte((byte)(sigillata.Length >> 8)); ms.WriteByte((byte)sigillata.Length);
        foreach (var parte in new[] { sigillata, nonce, tag, cifrati }) ms.Write(parte, 0, parte.Length);
        return ms.ToArray();
    }

    /// <summary>Il contrario di Cifra, con la chiave privata. Un file che non è un .analisi dà InvalidDataException.</summary>
    public static byte[] Decifra(byte[] file, RSA chiavePrivata)
    {
        if (file.Length < Firma.Length + 2 || Encoding.ASCII.GetString(file, 0, Firma.Length) != Firma)
            throw new InvalidDataException("Non è un file di analisi.");
        int lunghezza = file[5] << 8 | file[6], inizio = 7 + lunghezza;
        if (file.Length < inizio + 28) throw new InvalidDataException("File di analisi incompleto.");
        byte[] chiave = chiavePrivata.Decrypt(file.AsSpan(7, lunghezza).ToArray(), RSAEncryptionPadding.OaepSHA1);
        var dati = new byte[file.Length - inizio - 28];
        using (var aes = new AesGcm(chiave, 16))
            aes.Decrypt(file.AsSpan(inizio, 12), file.AsSpan(inizio + 28), file.AsSpan(inizio + 12, 16), dati);
        return dati;
    }
}
