using Torvizo.Shared;

namespace Torvizo.Tests;

public class CommandSigningTests
{
    [Fact]
    public void SignedCommandVerifiesWithItsPublicKey()
    {
        using var key = ECDsa.Create();
        var publicKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
        var now = DateTimeOffset.UtcNow;
        var command = CommandSigning.Sign(new RemoteCommand(new string('a', 32), "123456789", "riavvia",
            new Dictionary<string, string> { ["quando"] = "subito" }, now, now.AddDays(7)), key);
        Assert.Null(CommandSigning.Verify(command, "123456789", now, publicKey));
    }
}
