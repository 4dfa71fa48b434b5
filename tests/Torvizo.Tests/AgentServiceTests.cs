/*
 * Runs AgentService against one StubServer that the whole class shares, and checks it over the
 * pipe through AgentPipeClient and through technician connections. The waits poll every 500 ms for
 * at most 120 rounds, about 60 s. StartServiceAsync saves an enabled unattended config with a key
 * derived from a password. The Technician helper then asks for a connection, waits for the
 * challenge of its own session and answers it with a proof. Each test ends by cancelling stop and
 * awaiting the service task, so the service has stopped before the next test.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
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
        // Not awaited here: the service runs in the background until stop is cancelled at the end.
        var running = new AgentService(server.Url).RunAsync(stop.Token);
        AgentPipeClient.AgentStatus? status = null;
        // Polls until the status reports Server true, at most 120 × 500 ms, about 60 s. The
        // assertion below catches a timeout.
        for (var i = 0; i < 120 && status is not { Server: true }; i++)
        {
            status = await AgentPipeClient.StatusAsync();
            await Task.Delay(500);
        }
        Assert.True(status is { Ok: true, Server: true });
        Assert.Equal(UnattendedConfig.ReadId(), status!.Id);
        // With no session running, "interrompi" answers with this fixed error.
        Assert.Equal("Nessuna sessione in corso.", (await AgentPipeClient.SendAsync(new { comando = "interrompi" }, TimeSpan.FromSeconds(30)))!.Errore);
        // La richiesta di assistenza parte dal servizio, col suo ID, e si annulla.
        Assert.True((await AgentPipeClient.SendAsync(new { comando = "richiedi", nome = "Mario" }, TimeSpan.FromSeconds(60)))!.Richiesta);
        await using var technician = new ServerConnection(server.Url, Guid.NewGuid().ToString("N"), "TEC-PROVA-1");
        await technician.ConnectAsync();
        // The stub keeps requests per server instance, and the one request it holds carries the
        // service's id as its DeviceId.
        Assert.Equal(status.Id, Assert.Single(await technician.GetSupportRequestsAsync()).DeviceId);
        // After "annulla" the service reports that no request is open.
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

        // Reports at 0, 15 and 30 minutes fall at start, start+15 and start+30, so the last one is
        // roughly now.
        var start = DateTimeOffset.UtcNow.AddMinutes(-30);
        HealthReport Report(int minutes) => new(1, start.AddMinutes(minutes), "prova", null, null, null, null, null, null, null, null, null, null);
        // This ticket source always returns null, so nothing can be sent, and the two reports
        // below go into the queue.
        var offline = new HealthApi(() => Task.FromResult<HealthTicket?>(null));
        await AgentService.SendOrQueueAsync(offline, id, Report(0), CancellationToken.None);
        await AgentService.SendOrQueueAsync(offline, id, Report(15), CancellationToken.None);
        Assert.Equal(2, HealthStorage.Queued().Count());

        // With a real ticket the two queued reports go out as well as the new one. The history
        // then reads 0, 15 and 30 minutes in that order, and the queue is empty.
        await AgentService.SendOrQueueAsync(new HealthApi(device.GetHealthTicketAsync), id, Report(30), CancellationToken.None);
        Assert.Empty(HealthStorage.Queued());
        Assert.Equal([start, start.AddMinutes(15), start.AddMinutes(30)], (await care.GetHistoryAsync(id, 1)).Select(p => p.T));
        Assert.Equal(start.AddMinutes(30), (await care.GetLatestAsync(id))!.At);
    }

    /// <summary>
    /// Races the task against a 60 s delay. If the delay finishes first this throws
    /// TimeoutException, and the task itself keeps running.
    /// </summary>
    private static async Task<T> Within<T>(Task<T> task) =>
        await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(60))) == task ? await task : throw new TimeoutException();

    /// <summary>
    /// A fixed salt of bytes 1 to 16, used both by the saved config and by Technician.AnswerAsync,
    /// so both derive the same key from the same password.
    /// </summary>
    static readonly byte[] Salt = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();

    // Il servizio con l'accesso attivo: l'agente lo avvia lui stesso, nella sessione della console.
    async Task<(Task Running, string Id)> StartServiceAsync(CancellationToken stop)
    {
        UnattendedTests.UseTempFolder();
        // The config holds only the derived key. The technician proves the same password by
        // deriving it again with the same Salt and the challenge's iteration count.
        new UnattendedConfig
        {
            Enabled = true, Salt = Salt, Iterations = AuthKinds.MinIterations,
            Key = UnattendedCrypto.DeriveKey("Prato-Verde-2024", Salt, AuthKinds.MinIterations)
        }.Save();
        var running = new AgentService(server.Url).RunAsync(stop);
        // Waits up to about 60 s for the service to write its id. If it never appears, the id
        // returned is null.
        for (var i = 0; i < 120 && UnattendedConfig.ReadId() is null; i++)
            await Task.Delay(500);
        return (running, UnattendedConfig.ReadId()!);
    }

    // Il tecnico: le sfide e gli esiti, la sessione accettata e il primo fotogramma.
    sealed class Technician(string url) : IAsyncDisposable
    {
        /// <summary>
        /// Each technician connection gets a fresh GUID with the id "TEC-PROVA-1".
        /// </summary>
        readonly ServerConnection connection = new(url, Guid.NewGuid().ToString("N"), "TEC-PROVA-1");
        /// <summary>
        /// Filled from event handlers and read by Take, which blocks. A rejection is stored as a
        /// message of kind "rifiutata", so callers see it in order with the challenges and results.
        /// </summary>
        public readonly BlockingCollection<(string Session, AuthMessage Message)> Sfide = new();
        /// <summary>
        /// Each completes only with the first event of its kind; TrySetResult ignores later ones.
        /// </summary>
        public readonly TaskCompletionSource<string> Accepted = new(), Frame = new();
        /// <summary>
        /// The latest challenge, used by AnswerAsync for the nonce and the iterations, and by
        /// EndSessionAsync for the session.
        /// </summary>
        public (string Session, AuthMessage Message) Sfida;

        public async Task ConnectAsync()
        {
            // The handlers are attached before connecting, so messages that arrive right after the
            // connection is made are not missed.
            connection.AuthReceived += (s, m) => Sfide.Add((s, m));
            connection.SessionRejected += (s, _) => Sfide.Add((s, new AuthMessage("rifiutata")));
            connection.SessionAccepted += s => Accepted.TrySetResult(s);
            connection.FrameReceived += (s, _, _) => Frame.TrySetResult(s);
            await connection.ConnectAsync();
        }

        // Solo i messaggi della richiesta indicata: sotto carico arrivano anche le scadenze delle altre.
        public (string Session, AuthMessage Message) Take(string session)
        {
            // Messages of other sessions are thrown away. Each wait lasts up to 60 s, and a gap
            // that long with no message at all ends in TimeoutException.
            while (Sfide.TryTake(out var item, TimeSpan.FromSeconds(60)))
                if (item.Session == session) return item;
            throw new TimeoutException();
        }

        // Finché l'agente non aspetta, il servizio rifiuta: si riprova.
        public async Task RequestUntilChallengedAsync(string id)
        {
            // Starts from a non-challenge value so that the loop runs at least once.
            Sfida = ("", new AuthMessage("rifiutata"));
            // Up to 60 requests, one second apart. Each request opens a new session, and Take
            // waits for that session's first message.
            for (var i = 0; i < 60 && Sfida.Message.Kind != AuthKinds.Challenge; i++)
            {
                Sfida = Take((await connection.RequestConnectionAsync(id)).SessionId!);
                if (Sfida.Message.Kind != AuthKinds.Challenge) await Task.Delay(1000);
            }
            Assert.Equal(AuthKinds.Challenge, Sfida.Message.Kind);
        }

        public async Task AnswerAsync(string password)
        {
            // The key is derived from the password with Salt and the iteration count the service
            // sent. The proof binds it to the session and to the challenge nonce.
            var key = UnattendedCrypto.DeriveKey(password, Salt, Sfida.Message.Iterations);
            var proof = UnattendedCrypto.Proof(key, Sfida.Session, Convert.FromBase64String(Sfida.Message.Nonce!));
            await connection.SendAuthAsync(Sfida.Session, new AuthMessage(AuthKinds.Response, Proof: Convert.ToBase64String(proof)));
        }

        // Con la password giusta: la sessione del primo fotogramma.
        public async Task<string> OpenSessionAsync(string id)
        {
            await RequestUntilChallengedAsync(id);
            await AnswerAsync("Prato-Verde-2024");
            // Returns the session of the first frame, which arrives only after a correct answer,
            // or fails with TimeoutException after 60 s.
            return await Within(Frame.Task);
        }

        public Task EndSessionAsync() => connection.EndSessionAsync(Sfida.Session);
        public Task<List<string>> OnlineAsync(string id) => connection.GetOnlineDevicesAsync([id]);
        public ValueTask DisposeAsync() => connection.DisposeAsync();
    }

    /// <summary>
    /// Waits 500 ms before each status read, for at most 120 rounds. It returns the last status
    /// even if that is null or still shows a session, and the caller asserts on it.
    /// </summary>
    static async Task<AgentPipeClient.AgentStatus?> WaitForIdBackAsync()
    {
        AgentPipeClient.AgentStatus? status = null;
        for (var i = 0; i < 120 && status is not { Assistenza: false, Server: true }; i++)
        {
            await Task.Delay(500);
            status = await AgentPipeClient.StatusAsync();
        }
        return status;
    }

    [Fact]
    public async Task AgentShowsTheScreenAfterTheRightPasswordOnlyAndGivesTheIdBack()
    {
        using var stop = new CancellationTokenSource();
        var (running, id) = await StartServiceAsync(stop.Token);
        await using var technician = new Technician(server.Url);
        await technician.ConnectAsync();

        // Password sbagliata: l'esito, e nessuna sessione.
        await technician.RequestUntilChallengedAsync(id);
        await technician.AnswerAsync("Prato-Rosso-2024");
        // A wrong proof gives a Result message with no other fields, and the session is never
        // accepted.
        Assert.Equal(new AuthMessage(AuthKinds.Result), technician.Take(technician.Sfida.Session).Message);
        Assert.False(technician.Accepted.Task.IsCompleted);

        // The session that sends the first frame is the same one the server accepted.
        Assert.Equal(await technician.OpenSessionAsync(id), await Within(technician.Accepted.Task));
        Assert.True((await AgentPipeClient.StatusAsync())!.Assistenza);

        // Il tecnico chiude: il servizio riprende l'ID.
        await technician.EndSessionAsync();
        // Once the technician ends the session, the service reports no assistance running and is
        // back on the server.
        Assert.True(await WaitForIdBackAsync() is { Assistenza: false, Server: true });
        // The device id is listed online again.
        Assert.Contains(id, await technician.OnlineAsync(id));
        stop.Cancel();
        await running;
    }

    [Fact]
    public async Task AfterItsAgentIsKilledTheServiceTakesTheIdBackAndStartsANewAgent()
    {
        using var stop = new CancellationTokenSource();
        var (running, id) = await StartServiceAsync(stop.Token);
        await using var technician = new Technician(server.Url);
        await technician.ConnectAsync();
        await technician.OpenSessionAsync(id);

        // L'agente muore durante la sessione (è figlio di questo processo, come del servizio).
        Process.Start("pkill", $"-KILL -P {Process.GetCurrentProcess().Id} -f -- --agente")!.WaitForExit();
        Assert.True(await WaitForIdBackAsync() is { Assistenza: false, Server: true });

        await using var second = new Technician(server.Url);
        await second.ConnectAsync();
        // A second technician can open a session only if the service has started a new agent that
        // answers the challenge.
        var session = await second.OpenSessionAsync(id);
        Assert.Equal(second.Sfida.Session, session);
        stop.Cancel();
        await running;
    }
}
