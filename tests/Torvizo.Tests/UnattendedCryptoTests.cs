/*
 * Tests UnattendedCrypto. DeriveKey is checked against fixed known output, proofs must bind to the
 * key, session and nonce, and CheckPassword returns either a reason string or null.
 */
using System.Text;
using Torvizo.Shared;

namespace Torvizo.Tests;

public class UnattendedCryptoTests
{
    [Fact]
    public void KeyIsPbkdf2Sha256()
    {
        // The usual PBKDF2-HMAC-SHA256 test vector, first 32 bytes.
        var key = UnattendedCrypto.DeriveKey("passwordPASSWORDpassword", Encoding.UTF8.GetBytes("saltSALTsaltSALTsaltSALTsaltSALTsalt"), 4096);
        Assert.Equal("348c89dbcbd32b2f32d814b8116e84cf2b17347ebc1800181c4e2a1fb8dd53e1",
            BitConverter.ToString(key).Replace("-", "").ToLowerInvariant());
    }

    [Fact]
    public void ProofHoldsOnlyForItsSessionAndNonce()
    {
        var salt = new byte[16];
        var nonce = new byte[] { 1, 2, 3, 4 };
        var key = UnattendedCrypto.DeriveKey("Vt7#kLq2mZ!r", salt, 1000);
        // Each Verify below changes exactly one input: the session, the last nonce byte, the
        // password's last character, or the proof text. The proof text is not valid base64, and
        // Verify must return false rather than throw.
        var proof = Convert.ToBase64String(UnattendedCrypto.Proof(key, "sessione-1", nonce));
        // A second derivation from the same inputs must match, so derivation is deterministic.
        Assert.True(UnattendedCrypto.Verify(UnattendedCrypto.DeriveKey("Vt7#kLq2mZ!r", salt, 1000), "sessione-1", nonce, proof));
        Assert.False(UnattendedCrypto.Verify(key, "sessione-2", nonce, proof));
        Assert.False(UnattendedCrypto.Verify(key, "sessione-1", new byte[] { 1, 2, 3, 5 }, proof));
        Assert.False(UnattendedCrypto.Verify(UnattendedCrypto.DeriveKey("Vt7#kLq2mZ!s", salt, 1000), "sessione-1", nonce, proof));
        Assert.False(UnattendedCrypto.Verify(key, "sessione-1", nonce, "non base64!"));
    }

    [Theory]
    [InlineData("Corta7!x", "almeno 12 caratteri")]
    [InlineData("aaaaaaaaaaA1!", "troppo semplice")]
    [InlineData("abcdefghijklmn", "troppo semplice")]
    [InlineData("Xy7!PassWord9", "\"password\"")]
    [InlineData("Vt7#kLq2mZ!r", null)]
    public void CheckPassword(string password, string? reason)
    {
        var result = UnattendedCrypto.CheckPassword(password);
        // A null reason means the password passes. Otherwise the returned message must contain the
        // expected phrase.
        if (reason is null) Assert.Null(result);
        else Assert.Contains(reason, result);
    }
}
