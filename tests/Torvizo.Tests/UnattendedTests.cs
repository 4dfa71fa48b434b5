/*
 * Tests unattended access. UseTempFolder points the config folder and pipe name at a new name,
 * also through environment variables, so each test and any agent it starts keep private state. The
 * tests cover the saved configuration being refused once its folder becomes readable by others,
 * the status request over the agent pipe, and the challenge-response that locks after repeated
 * failures.
 */
using System.Diagnostics;
using Torvizo.Desktop;
using Torvizo.Shared;

namespace Torvizo.Tests;

// Cartella e canale sono di tutto il processo; la sessione dell'agente ha il suo thread
// dell'interfaccia: questi test girano da soli.
[CollectionDefinition("unattended", DisableParallelization = true)]
public class UnattendedCollection;

[Collection("unattended")]
public class UnattendedTests
{
    // Cartella e canale di prova propri: altri test dello stesso PC non li vedono.
    internal static void UseTempFolder()
    {
        // Format N keeps the name to hex digits only.
        var name = "torvizo-" + Guid.NewGuid().ToString("N");
        UnattendedConfig.BaseFolder = Path.Combine(Path.GetTempPath(), name);
        AgentPipeClient.PipeName = name;
        // Anche per l'agente che il servizio avvia.
        Environment.SetEnvironmentVariable("TORVIZO_CARTELLA", UnattendedConfig.BaseFolder);
        Environment.SetEnvironmentVariable("TORVIZO_CANALE", name);
        // Un tentativo di installare il driver dei sensori appena fatto: il servizio non lo scarica.
        UnattendedConfig.SecureFolder();
        Directory.CreateDirectory(Path.Combine(UnattendedConfig.Folder, "salute"));
        File.WriteAllText(Path.Combine(UnattendedConfig.Folder, "salute", "pawnio-tentativo.txt"), DateTime.UtcNow.Ticks.ToString());
    }

    [Fact]
    public void PackageIsReadOnlyFromAFolderThatOnlyTheAdministratorsReach()
    {
        UseTempFolder();
        // 300000 iterations are saved and read back to show Load returns the stored values.
        new UnattendedConfig { Enabled = true, Id = "123456789", Iterations = 300_000 }.Save();
        Assert.True(UnattendedConfig.IsActiveForUsers());
        Assert.Equal("123456789", UnattendedConfig.ReadId());
        Assert.Equal(300_000, UnattendedConfig.Load()!.Iterations);

        // Una cartella che altri leggono non vale: il pacchetto non si carica.
        Process.Start("chmod", "755 " + UnattendedConfig.Folder)!.WaitForExit();
        Assert.False(UnattendedConfig.FolderIsSafe());
        Assert.Null(UnattendedConfig.Load());
    }

    [Fact]
    public async Task AppReadsTheServiceStatusOverThePipe()
    {
        UseTempFolder();
        using var stop = new CancellationTokenSource();
        // ServeAsync answers only the stato command. Any other command throws, and the client must
        // receive that message in Errore.
        var serving = AgentPipeClient.ServeAsync((request, _) => request.GetProperty("comando").GetString() == "stato"
            ? Task.FromResult(new AgentPipeClient.AgentStatus(true, Id: "123456789", Server: true))
            : throw new InvalidOperationException("comando sconosciuto"), stop.Token);

        var status = await AgentPipeClient.StatusAsync();
        Assert.Equal(new AgentPipeClient.AgentStatus(true, Id: "123456789", Server: true), status);
        var error = await AgentPipeClient.SendAsync(new { comando = "boh" }, TimeSpan.FromSeconds(30));
        Assert.Equal("comando sconosciuto", error!.Errore);

        stop.Cancel();
        // Cancelling ends the serving task with OperationCanceledException or a subtype.
        // Afterwards StatusAsync finds no server and returns null.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => serving);
        Assert.Null(await AgentPipeClient.StatusAsync());
    }

    [Fact]
    public void RightPasswordOpensTheSessionAWrongOneDoesNotAndRepeatedFailuresLock()
    {
        // A fixed salt of bytes 1 to 16 and the minimum iteration count make both derivations
        // repeatable.
        var salt = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
        var iterations = AuthKinds.MinIterations;
        var challenge = new UnattendedChallenge(new UnattendedConfig
        {
            Enabled = true, Salt = salt, Iterations = iterations, Key = UnattendedCrypto.DeriveKey("Prato-Verde-2024", salt, iterations)
        });
        var right = UnattendedCrypto.DeriveKey("Prato-Verde-2024", salt, iterations);
        var wrong = UnattendedCrypto.DeriveKey("Prato-Rosso-2024", salt, iterations);
        (bool Open, AuthMessage? Reply) Answer(string session, byte[] key)
        {
            // One round: fetch a challenge for the session, sign its base64 nonce with the given
            // key, and return what challenge.Answer replies.
            var sfida = challenge.Challenge(session);
            Assert.Equal(AuthKinds.Challenge, sfida.Kind);
            var proof = UnattendedCrypto.Proof(key, session, Convert.FromBase64String(sfida.Nonce!));
            return challenge.Answer(session, new AuthMessage(AuthKinds.Response, Proof: Convert.ToBase64String(proof)));
        }

        // A right answer opens the session with no reply message.
        Assert.Equal((true, null), Answer("s0", right));
        // The success at s0 does not count. After MaxFailures - 1 plain refusals, the next wrong
        // answer locks.
        for (var i = 1; i < UnattendedChallenge.MaxFailures; i++)
            Assert.Equal((false, new AuthMessage(AuthKinds.Result)), Answer("s" + i, wrong));
        Assert.Equal((false, new AuthMessage(AuthKinds.Result, Proof: "bloccato")), Answer("s9", wrong));
        // Bloccato: nemmeno la password giusta riceve una sfida.
        Assert.Equal(new AuthMessage(AuthKinds.Result, Proof: "bloccato"), challenge.Challenge("s10"));
    }
}
