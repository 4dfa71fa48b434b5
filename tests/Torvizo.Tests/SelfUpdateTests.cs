/*
 * Builds update manifests signed over SelfUpdate.SigningText and checks what SelfUpdate.Parse
 * accepts. A valid one gives a normalised Info; the wrong key, the wrong tag, a path in the file
 * name or an oversized file gives null.
 */
using System.Text;
using System.Text.Json;
using Torvizo.Shared;

namespace Torvizo.Tests;

public class SelfUpdateTests
{
    /// <summary>
    /// Upper case on purpose: Parse must return it in lower case.
    /// </summary>
    const string Sha = "ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789";

    static string Manifest(ECDsa key, string file, long size)
    {
        // The tag is part of the signed text, so a manifest signed for one tag does not verify
        // under another.
        var text = SelfUpdate.SigningText(SelfUpdate.TechnicianTag, "2.1.5.0", "2026-03-01", file, Sha, size);
        var signature = key.SignData(Encoding.UTF8.GetBytes(text), System.Security.Cryptography.HashAlgorithmName.SHA256);
        return JsonSerializer.Serialize(new
        {
            version = "2.1.5.0", date = "2026-03-01",
            windows = new { file, sha256 = Sha, size },
            signature = Convert.ToBase64String(signature),
        });
    }

    [Fact]
    public void SignedManifestIsAcceptedAndNormalized()
    {
        using var key = ECDsa.Create();
        var info = SelfUpdate.Parse(Manifest(key, "Torvizo.exe", 1234), SelfUpdate.TechnicianTag,
            Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()));
        Assert.Equal(new SelfUpdate.Info(new Version(2, 1, 5), "Torvizo.exe", Sha.ToLowerInvariant(), 1234), info);
    }

    [Theory]
    [InlineData("Torvizo.exe", 1234, "altra chiave")]
    [InlineData("Torvizo.exe", 1234, "altra etichetta")]
    [InlineData("../Torvizo.exe", 1234, "")]
    [InlineData("Torvizo.exe", (400L << 20) + 1, "")]
    public void RefusedManifestGivesNull(string file, long size, string fault)
    {
        using var key = ECDsa.Create();
        using var other = ECDsa.Create();
        var publicKey = (fault == "altra chiave" ? other : key).ExportSubjectPublicKeyInfo();
        Assert.Null(SelfUpdate.Parse(Manifest(key, file, size),
            fault == "altra etichetta" ? SelfUpdate.ServerTag : SelfUpdate.TechnicianTag, Convert.ToBase64String(publicKey)));
    }
}
