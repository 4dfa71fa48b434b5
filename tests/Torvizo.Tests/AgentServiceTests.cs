using System.Collections.Concurrent;
using Torvizo.Desktop;
using Torvizo.Shared;

namespace Torvizo.Tests;

[Collection("unattended")]
public class AgentServiceTests(StubServer server) : IClassFixture<StubServer>
{
    [Fact]
    public async Task ServiceIsOnTheServerUnderItsIdAndAnswersTheAppOverThePipe()
    {
        UnattendedTests.UseTempFolder();
        using var stop = new CancellationTokenSource();
        var running = new AgentService(server.Url).RunAsync(stop.Token);
        AgentPipeClient.AgentStatus? status = null;
        for (var i = 0; i < 120 && status is not { Server: true }; i++)
        {
            status = await AgentPipeClient.StatusAsync();
            await Task.Delay(500);
        }
        Assert.True(status is { Ok: true, Server: true });
        Assert.Equal(UnattendedConfig.ReadId(), status!.Id);
        Assert.Equal("Nessuna sessione in corso.", (await AgentPipeClient.SendAsync(new { comando = "interrompi" }, TimeSpan.FromSeconds(30)))!.Errore);
        // La richiesta di assistenza parte dal servizio, col suo ID, e si annulla.
        Assert.True((await AgentPipeClient.SendAsync(new { comando = "richiedi", nome = "Mario" }, TimeSpan.FromSeconds(60)))!.Richiesta);
        await using var technician = new ServerConnection(server.Url, Guid.NewGuid().ToString("N"), "TEC-PROVA-1");
        await technician.ConnectAsync();
        Assert.Equal(status.Id, Assert.Single(await technician.GetSupportRequestsAsync()).DeviceId);
        Assert.False((await AgentPipeClient.SendAsync(new { comando = "annulla" }, TimeSpan.FromSeconds(60)))!.Richiesta);
        stop.Cancel();
        await running;
    }

    [Fact]
    public async Task UnsentReportsWaitInTheQueueAndGoOutInOrder()
    {
        UnattendedTests.UseTempFolder();
        UnattendedConfig.SecureFolder();
        await using var technician = new ServerConnection(server.Url, Guid.NewGuid().ToString("N"), "TEC-PROVA-1");
        await using var device = new ServerConnection(server.Url, Guid.NewGuid().ToString("N"), null);
        await technician.ConnectAsync();
        await device.ConnectAsync();
        var id = device.MyId!;
        var care = new HealthApi(technician.GetTechnicianHealthTicketAsync);
        await care.SaveSettingsAsync(id, new HealthSettings("Cliente di prova"));

        var start = DateTimeOffset.UtcNow.AddMinutes(-30);
        HealthReport Report(int minutes) => new(1, start.AddMinutes(minutes), "prova", null, null, null, null, null, null, null, null, null, null);
        var offline = new HealthApi(() => Task.FromResult<HealthTicket?>(null));
        await AgentService.SendOrQueueAsync(offline, id, Report(0), CancellationToken.None);
        await AgentService.SendOrQueueAsync(offline, id, Report(15), CancellationToken.None);
        Assert.Equal(2, HealthStorage.Queued().Count());

        await AgentService.SendOrQueueAsync(new HealthApi(device.GetHealthTicketAsync), id, Report(30), CancellationToken.None);
        Assert.Empty(HealthStorage.Queued());
        Assert.Equal([start, start.AddMinutes(15), start.AddMinutes(30)], (await care.GetHistoryAsync(id, 1)).Select(p => p.T));
        Assert.Equal(start.AddMinutes(30), (await care.GetLatestAsync(id))!.At);
    }

    private static async Task<T> Within<T>(Task<T> task) =>
        await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(60))) == task ? await task : throw new TimeoutException();

    [Fact]
    public async Task RightPasswordHandsTheSessionToTheAgentAWrongOneDoesNot()
    {
        UnattendedTests.UseTempFolder();
        var salt = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
        new UnattendedConfig
        {
            Enabled = true, Salt = salt, Iterations = AuthKinds.MinIterations,
            Key = UnattendedCrypto.DeriveKey("Prato-Verde-2024", salt, AuthKinds.MinIterations)
        }.Save();
        using var stop = new CancellationTokenSource();
        var running = new AgentService(server.Url).RunAsync(stop.Token);
        for (var i = 0; i < 120 && UnattendedConfig.ReadId() is null; i++)
            await Task.Delay(500);
        var id = UnattendedConfig.ReadId()!;
        // L'agente aspetta la sessione.
        var handover = AgentPipeClient.SendAsync(new { comando = "attendi" }, TimeSpan.FromMinutes(3));

        await using var technician = new ServerConnection(server.Url, Guid.NewGuid().ToString("N"), "TEC-PROVA-1");
        var messages = new BlockingCollection<AuthMessage>();
        var accepted = new TaskCompletionSource<string>();
        technician.AuthReceived += (_, m) => messages.Add(m);
        technician.SessionAccepted += s => accepted.TrySetResult(s);
        await technician.ConnectAsync();
        AuthMessage Next() => messages.TryTake(out var m, TimeSpan.FromSeconds(60)) ? m : throw new TimeoutException();
        async Task<string> AnswerAsync(string password)
        {
            var sessionId = (await technician.RequestConnectionAsync(id)).SessionId!;
            var sfida = Next();
            var key = UnattendedCrypto.DeriveKey(password, Convert.FromBase64String(sfida.Salt!), sfida.Iterations);
            var proof = UnattendedCrypto.Proof(key, sessionId, Convert.FromBase64String(sfida.Nonce!));
            await technician.SendAuthAsync(sessionId, new AuthMessage(AuthKinds.Response, Proof: Convert.ToBase64String(proof)));
            return sessionId;
        }

        await AnswerAsync("Prato-Rosso-2024");
        Assert.Equal(new AuthMessage(AuthKinds.Result), Next());
        Assert.False(handover.IsCompleted);

        var right = await AnswerAsync("Prato-Verde-2024");
        var session = (await Within(handover))!;
        Assert.Equal(right, session.Sessione);
        // L'agente prende l'ID con la stessa chiave e accetta: il tecnico entra.
        await using var agent = new ServerConnection(session.Indirizzo!, session.Chiave!, null);
        await agent.ConnectAsync();
        Assert.Equal(id, agent.MyId);
        Assert.True(await agent.RespondAsync(right, true));
        Assert.Equal(right, await Within(accepted.Task));
        stop.Cancel();
        await running;
    }
}
