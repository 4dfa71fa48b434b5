/*
 * Tests CommandKey's import, PIN unlock and signing with a P-256 key made by BouncyCastle. Each
 * test points XDG_CONFIG_HOME at its own temporary folder in the constructor, so the key store
 * starts empty. Dispose restores the variable and deletes the folder. NewKey is also used by other
 * tests that need a matching PEM and public key pair.
 */
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Torvizo.Desktop;
using Torvizo.Shared;

namespace Torvizo.Tests;

// La chiave dei comandi va in XDG_CONFIG_HOME (l'ApplicationData di Mono), qui una cartella della prova.
[Collection("HOME")]
public class CommandKeyTests : IDisposable
{
    readonly string _dir = Path.Combine(Path.GetTempPath(), "torvizo-key-" + Guid.NewGuid().ToString("N"));
    readonly string? _config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    /// <summary>
    /// Only _dir is created here; the config path inside it starts empty, so CommandKey.Available
    /// starts false.
    /// </summary>
    public CommandKeyTests()
    {
        Directory.CreateDirectory(_dir);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_dir, "config"));
    }

    /// <summary>
    /// Restores the saved XDG_CONFIG_HOME, or clears it if it was null, then removes every file the
    /// test wrote.
    /// </summary>
    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _config);
        Directory.Delete(_dir, true);
    }

    /// <summary>A P-256 key of the test: its private key in PEM (as comandi.pem) and its public key in base64.</summary>
    internal static (string Pem, string PublicKey) NewKey()
    {
        // Generates the pair on the secp256r1 curve from a fresh SecureRandom.
        var generator = new ECKeyPairGenerator();
        generator.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256r1, new SecureRandom()));
        var pair = generator.GenerateKeyPair();
        var pem = new StringWriter();
        new PemWriter(pem).WriteObject(pair.Private);
        // The public key is the DER SubjectPublicKeyInfo in base64, the same form that
        // ExportSubjectPublicKeyInfo gives in the other signing tests.
        return (pem.ToString(), Convert.ToBase64String(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(pair.Public).GetDerEncoded()));
    }

    [Fact]
    public void ImportedKeyOpensOnlyWithItsPinAndSigns()
    {
        var (pem, publicKey) = NewKey();
        File.WriteAllText(Path.Combine(_dir, "comandi.pem"), pem);
        // A PEM holding only a public key block must be refused and must leave the store still
        // empty.
        File.WriteAllText(Path.Combine(_dir, "altro.pem"), "-----BEGIN PUBLIC KEY-----\nAAAA\n-----END PUBLIC KEY-----\n");
        Assert.False(CommandKey.Available);
        Assert.StartsWith("Chiave non importata", CommandKey.Import(Path.Combine(_dir, "altro.pem"), "12345678"));
        Assert.False(CommandKey.Available);

        Assert.Null(CommandKey.Import(Path.Combine(_dir, "comandi.pem"), "12345678"));
        Assert.True(CommandKey.Available);
        // A wrong PIN gives null rather than an exception.
        Assert.Null(CommandKey.Unlock("87654321"));
        using var key = CommandKey.Unlock("12345678");
        Assert.NotNull(key);
        var now = DateTimeOffset.UtcNow;
        // The key from Unlock must sign a command that Verify accepts with the public key made
        // alongside the PEM.
        var command = CommandSigning.Sign(new RemoteCommand(new string('b', 32), "123456789", "pulizia", new(), now, now.AddDays(7)), key!);
        Assert.Null(CommandSigning.Verify(command, "123456789", now, publicKey));
    }
}
