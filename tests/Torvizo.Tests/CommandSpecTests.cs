/*
 * Sends a signed restart through CommandSpec.SendAsync from a technician connection to a server
 * run by the StubServer fixture. It then reads the command log back for each target and checks the
 * signature and the seven-day lifetime. It also waits for the connected PC to hear that commands
 * are pending.
 */
using Torvizo.Desktop;
using Torvizo.Shared;

namespace Torvizo.Tests;

public class CommandSpecTests(StubServer server) : IClassFixture<StubServer>
{
    /// <summary>
    /// Waits at most 60 seconds, then awaits the task itself so that its exception, if any,
    /// surfaces.
    /// </summary>
    static async Task Within(Task task)
    {
        if (await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(60))) != task)
            throw new TimeoutException("Nessuna risposta entro 60 secondi.");
        await task;
    }

    [Fact]
    public async Task QueuesASignedCommandForEachPcAndTellsThem()
    {
        var (pem, publicKey) = CommandKeyTests.NewKey();
        // The private key comes from the PEM of NewKey, so publicKey verifies what it signs.
        using var key = Torvizo.Shared.ECDsa.Create();
        key.ImportFromPem(pem);
        await using var technician = new ServerConnection(server.Url, Guid.NewGuid().ToString("N"), "TEC-PROVA-1");
        await using var pc = new ServerConnection(server.Url, Guid.NewGuid().ToString("N"), null);
        await Within(Task.WhenAll(technician.ConnectAsync(), pc.ConnectAsync()));
        // RunContinuationsAsynchronously keeps the test's continuation off the connection's event
        // thread.
        var told = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        pc.CommandsPending += () => told.TrySetResult(true);
        var api = new HealthApi(technician.GetTechnicianHealthTicketAsync);

        var spec = new CommandSpec("riavvia", new() { ["quando"] = "subito" });
        // Three targets: the connected PC, a well-formed ID with no PC behind it, and "12". Only
        // "12" is reported, and the other two are still queued.
        var problems = await spec.SendAsync(api, technician, [pc.MyId!, "123456789", "12"], key);

        Assert.Contains("ID non valido", Assert.Single(problems));
        foreach (var id in new[] { pc.MyId!, "123456789" })
        {
            var command = Assert.Single(await api.GetCommandLogAsync(id)).Comando;
            Assert.Equal(TimeSpan.FromDays(7), command.ExpiresAt - command.CreatedAt);
            Assert.Null(CommandSigning.Verify(command, id, DateTimeOffset.UtcNow, publicKey));
        }
        await Within(told.Task);
    }
}
