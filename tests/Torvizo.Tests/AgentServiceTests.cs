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
    public async Task AgentShowsTheScreenAfterTheRightPasswordOnlyAndGivesTheIdBack()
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

        UnattendedAgent? agent = null;
        SynchronizationContext? agentThread = null;
        var thread = new Thread(() =>
        {
            agent = new UnattendedAgent();
            agentThread = SynchronizationContext.Current;
            Application.Run(agent);
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();

        await using var technician = new ServerConnection(server.Url, Guid.NewGuid().ToString("N"), "TEC-PROVA-1");
        var sfide = new BlockingCollection<(string Session, AuthMessage Message)>();
        var accepted = new TaskCompletionSource<string>();
        var frame = new TaskCompletionSource<string>();
        technician.AuthReceived += (s, m) => sfide.Add((s, m));
        technician.SessionRejected += (s, _) => sfide.Add((s, new AuthMessage("rifiutata")));
        technician.SessionAccepted += s => accepted.TrySetResult(s);
        technician.FrameReceived += (s, _, _) => frame.TrySetResult(s);
        await technician.ConnectAsync();
        // Solo i messaggi della richiesta indicata: sotto carico arrivano anche le scadenze delle altre.
        (string Session, AuthMessage Message) Take(string session)
        {
            while (sfide.TryTake(out var item, TimeSpan.FromSeconds(60)))
                if (item.Session == session) return item;
            throw new TimeoutException();
        }
        // Finché l'agente non aspetta, il servizio rifiuta: si riprova.
        (string Session, AuthMessage Message) sfida = ("", new AuthMessage("rifiutata"));
        for (var i = 0; i < 30 && sfida.Message.Kind != AuthKinds.Challenge; i++)
        {
            sfida = Take((await technician.RequestConnectionAsync(id)).SessionId!);
            if (sfida.Message.Kind != AuthKinds.Challenge) await Task.Delay(1000);
        }
        async Task AnswerAsync(string password)
        {
            var key = UnattendedCrypto.DeriveKey(password, salt, sfida.Message.Iterations);
            var proof = UnattendedCrypto.Proof(key, sfida.Session, Convert.FromBase64String(sfida.Message.Nonce!));
            await technician.SendAuthAsync(sfida.Session, new AuthMessage(AuthKinds.Response, Proof: Convert.ToBase64String(proof)));
        }
        // Password sbagliata: l'esito, e nessuna sessione.
        await AnswerAsync("Prato-Rosso-2024");
        Assert.Equal(new AuthMessage(AuthKinds.Result), Take(sfida.Session).Message);
        Assert.False(accepted.Task.IsCompleted);

        sfida = Take((await technician.RequestConnectionAsync(id)).SessionId!);
        Assert.Equal(AuthKinds.Challenge, sfida.Message.Kind);
        await AnswerAsync("Prato-Verde-2024");

        Assert.Equal(sfida.Session, await Within(accepted.Task));
        Assert.Equal(sfida.Session, await Within(frame.Task));
        Assert.True((await AgentPipeClient.StatusAsync())!.Assistenza);

        // Il tecnico chiude: il servizio riprende l'ID.
        await technician.EndSessionAsync(sfida.Session);
        AgentPipeClient.AgentStatus? status = null;
        for (var i = 0; i < 120 && status is not { Assistenza: false, Server: true }; i++)
        {
            await Task.Delay(500);
            status = await AgentPipeClient.StatusAsync();
        }
        Assert.True(status is { Assistenza: false, Server: true });
        Assert.Contains(id, await technician.GetOnlineDevicesAsync([id]));

        (agentThread ?? new SynchronizationContext()).Post(_ => agent!.ExitThread(), null);
        stop.Cancel();
        await running;
    }
}
