/*
 * Tests that CommandSigning.Verify accepts a freshly signed command and gives a separate reason
 * for each fault.
 */
using Torvizo.Shared;

namespace Torvizo.Tests;

public class CommandSigningTests
{
    /// <summary>
    /// Signs a restart command for device "123456789" that is valid from now for the given span.
    /// </summary>
    static RemoteCommand Signed(ECDsa key, DateTimeOffset now, TimeSpan validity) =>
        CommandSigning.Sign(new RemoteCommand(new string('a', 32), "123456789", "riavvia",
            new Dictionary<string, string> { ["quando"] = "subito" }, now, now + validity), key);

    [Fact]
    public void SignedCommandVerifiesWithItsPublicKey()
    {
        using var key = ECDsa.Create();
        var publicKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
        var now = DateTimeOffset.UtcNow;
        Assert.Null(CommandSigning.Verify(Signed(key, now, TimeSpan.FromDays(7)), "123456789", now, publicKey));
    }

    [Theory]
    [InlineData("argomento", "firma non valida")]
    [InlineData("dispositivo", "comando per un altro PC")]
    [InlineData("scaduto", "comando scaduto")]
    [InlineData("otto giorni", "durata del comando non valida")]
    public void EachFaultGivesItsOwnReason(string fault, string reason)
    {
        using var key = ECDsa.Create();
        var publicKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
        var now = DateTimeOffset.UtcNow;
        // Eight days of validity is refused even when checked at the signing time, so the lifetime
        // itself is limited, not only expiry.
        var command = Signed(key, now, TimeSpan.FromDays(fault == "otto giorni" ? 8 : 7));
        // Changing Args after signing leaves a signature over different content.
        if (fault == "argomento") command = command with { Args = new() { ["quando"] = "inattivo" } };
        var device = fault == "dispositivo" ? "987654321" : "123456789";
        // Eight days and a minute later is past the seven-day expiry of the normal command.
        var at = fault == "scaduto" ? now.AddDays(8).AddMinutes(1) : now;
        Assert.Equal(reason, CommandSigning.Verify(command, device, at, publicKey));
    }
}
