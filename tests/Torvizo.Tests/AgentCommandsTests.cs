/*
 * Tests AgentCommands with a fresh ECDsa key for each test instance, so a runner accepts a signed
 * command only when it is built with TestPublicKey. The constructor points the static TempFolders
 * at a new temporary folder holding a file dated 30 days back, and whether that file survives
 * shows whether Cleanup ran. Every result the runner reports lands in _results. An accepted
 * command reports Running and then Done or Failed, while a refused one reports a single Refused
 * and nothing else.
 */
using Torvizo.Desktop;
using Torvizo.Shared;

namespace Torvizo.Tests;

/// <summary>
/// xUnit runs the tests of one collection one after another, which keeps the static
/// AgentCommands.TempFolders from being swapped while another test uses it.
/// </summary>
[Collection("unattended")]
public class AgentCommandsTests
{
    private readonly ECDsa _testKey = ECDsa.Create();
    private readonly List<CommandResult> _results = [];
    private readonly string _oldFile;

    public AgentCommandsTests()
    {
        var temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "torvizo-" + Guid.NewGuid().ToString("N"))).FullName;
        // Replaces the whole list, so Cleanup looks only at this test's folder.
        AgentCommands.TempFolders = [temp];
        _oldFile = Path.Combine(temp, "vecchio.tmp");
        File.WriteAllText(_oldFile, "x");
        // Dated 30 days back so that Cleanup counts it as old; the Refused test checks that it is
        // still there.
        File.SetLastWriteTimeUtc(_oldFile, DateTime.UtcNow.AddDays(-30));
    }

    /// <summary>
    /// With the default argument the runner trusts CommandSigning.PublicKeyBase64, which never
    /// matches _testKey, so every command from Signed is refused. The health ticket source always
    /// returns null.
    /// </summary>
    private AgentCommands Runner(string publicKey = CommandSigning.PublicKeyBase64) =>
        new("123456789", new HealthApi(() => Task.FromResult<HealthTicket?>(null)),
            r => { _results.Add(r); return Task.CompletedTask; }, publicKey);

    private RemoteCommand Signed(string kind, Dictionary<string, string> args)
    {
        var now = DateTimeOffset.UtcNow;
        // Device id "123456789" matches the runner's id, the command id is a fresh GUID, and the
        // command expires one day after it is issued.
        return CommandSigning.Sign(new RemoteCommand(Guid.NewGuid().ToString("N"), "123456789", kind, args, now, now.AddDays(1)), _testKey);
    }

    private string TestPublicKey => Convert.ToBase64String(_testKey.ExportSubjectPublicKeyInfo());

    [Fact]
    public async Task CommandSignedWithAnotherKeyIsRefusedAndNotRun()
    {
        // Signed with _testKey but checked against the default key: the only result is Refused,
        // and the old file is left in place.
        await Runner().RunAsync(Signed(CommandKinds.Cleanup, []), CancellationToken.None);
        var result = Assert.Single(_results);
        Assert.Equal((AgentCommands.Refused, "firma non valida"), (result.Stato, result.Output));
        Assert.True(File.Exists(_oldFile));
    }

    [Fact]
    public async Task AcceptedCommandsEndAsDoneOrFailedWithTheToolsError()
    {
        var runner = Runner(TestPublicKey);
        await runner.RunAsync(Signed(CommandKinds.Cleanup, []), CancellationToken.None);
        Assert.Equal([AgentCommands.Running, AgentCommands.Done], _results.Select(r => r.Stato));
        // A finished Cleanup reports exit code 0, and the old file is gone afterwards.
        Assert.Equal(0, _results[1].Codice);
        Assert.False(File.Exists(_oldFile));

        _results.Clear();
        // Get-Service only reads, so the command passes the read-only check and starts. It ends
        // Failed, and the error output names powershell.exe.
        await runner.RunAsync(Signed(CommandKinds.PowerShell, new() { ["script"] = "Get-Service -Name Spooler" }), CancellationToken.None);
        Assert.Equal([AgentCommands.Running, AgentCommands.Failed], _results.Select(r => r.Stato));
        Assert.Contains("powershell.exe", _results[1].Output);
    }

    [Fact]
    public async Task HelperUpdateChecksTheUpdateSiteAndReportsItsError()
    {
        // Update checks are accepted but fail here, and the output starts with the fixed prefix of
        // the update check's error.
        await Runner(TestPublicKey).RunAsync(Signed(CommandKinds.UpdateHelper, []), CancellationToken.None);
        Assert.Equal([AgentCommands.Running, AgentCommands.Failed], _results.Select(r => r.Stato));
        Assert.StartsWith("Controllo degli aggiornamenti non riuscito: ", _results[1].Output);
    }

    [Fact]
    public async Task PowerShellScriptThatChangesThePcIsRefused()
    {
        // Stop-Service changes the PC, so the script is refused before it starts: there is no
        // Running result, only one Refused.
        await Runner(TestPublicKey).RunAsync(Signed(CommandKinds.PowerShell, new() { ["script"] = "Stop-Service -Name Spooler" }), CancellationToken.None);
        var result = Assert.Single(_results);
        Assert.Equal((AgentCommands.Refused, "lo script PowerShell non è di sola lettura"), (result.Stato, result.Output));
    }

    [Fact]
    public async Task AnalysisRunsAndIsUploadedForTheTechnician()
    {
        using var server = new StubServer();
        UnattendedTests.UseTempFolder();
        // Two real connections to the stub server: the technician one has the id "TEC-PROVA-1",
        // and the device one has none and gets MyId from the server.
        await using var technician = new ServerConnection(server.Url, Guid.NewGuid().ToString("N"), "TEC-PROVA-1");
        await using var device = new ServerConnection(server.Url, Guid.NewGuid().ToString("N"), null);
        await technician.ConnectAsync();
        await device.ConnectAsync();
        var runner = new AgentCommands(device.MyId!, new HealthApi(device.GetHealthTicketAsync),
            r => { _results.Add(r); return Task.CompletedTask; }, TestPublicKey);
        var now = DateTimeOffset.UtcNow;
        // The request arguments are no folders, no network and PC data only, as (Cartelle, Rete,
        // Pc).
        var command = CommandSigning.Sign(new RemoteCommand(Guid.NewGuid().ToString("N"), device.MyId!, CommandKinds.Analysis,
            new AnalysisRequest([], false, true).ToArgs(), now, now.AddDays(1)), _testKey);

        await runner.RunAsync(command, CancellationToken.None);
        Assert.Equal(AgentCommands.Done, _results.Last().Stato);
        var copy = Path.Combine(UnattendedConfig.BaseFolder, "copia.analisi");
        // The technician fetches the uploaded analysis by the device id and the command id and
        // saves it into the temporary base folder.
        await new HealthApi(technician.GetTechnicianHealthTicketAsync).DownloadAnalysisAsync(device.MyId!, command.Id, copy);
        Assert.True(new FileInfo(copy).Length > 0);
    }
}
