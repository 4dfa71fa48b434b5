/*
 * Exercises ServerConnection against one StubServer that xunit shares across every test in the
 * class. Each test opens fresh connections, each with a new random string as its second argument.
 * ConnectedAsync wraps ConnectAsync in Within, so a server that never answers fails the test
 * instead of hanging it. Connection events are bridged to TaskCompletionSource objects. The tests
 * subscribe to them before sending the request, so no event can fire before the test listens.
 */
using Torvizo.Desktop;
using Torvizo.Shared;

namespace Torvizo.Tests;

public class ServerConnectionTests(StubServer server) : IClassFixture<StubServer>
{
    // Il codice tecnico di stubs/server/settings.json.
    const string TechnicianCode = "TEC-PROVA-1";

    static async Task Within(Task task)
    {
        // The task is raced against a 60-second delay. If the delay wins, the test fails with
        // TimeoutException while the task keeps running. Awaiting the task afterwards rethrows its
        // own exception if it faulted.
        if (await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(60))) != task)
            throw new TimeoutException("Nessuna risposta entro 60 secondi.");
        await task;
    }

    static async Task<T> Within<T>(Task<T> task)
    {
        // The cast picks the non-generic overload. Once it returns, the task has completed
        // successfully, so Result does not block.
        await Within((Task)task);
        return task.Result;
    }

    async Task<ServerConnection> ConnectedAsync(string? code = null)
    {
        // Format N gives 32 hex digits with no separators. A null code opens a connection with no
        // technician code.
        var connection = new ServerConnection(server.Url, Guid.NewGuid().ToString("N"), code);
        // Returns once registered; it keeps trying while the server does not answer.
        await Within(connection.ConnectAsync());
        return connection;
    }

    [Fact]
    public async Task TwoConnectionsGetDifferentIds()
    {
        await using var a = await ConnectedAsync();
        await using var b = await ConnectedAsync();
        Assert.True(a.IsConnected && b.IsConnected);
        Assert.True(HealthLimits.ValidDeviceId(a.MyId));
        Assert.True(HealthLimits.ValidDeviceId(b.MyId));
        Assert.NotEqual(a.MyId, b.MyId);
        // Without a code the server gives no technician name.
        Assert.Null(a.TechnicianName);
    }

    [Fact]
    public async Task AcceptedRequestCarriesControlMessages()
    {
        await using var technician = await ConnectedAsync(TechnicianCode);
        await using var customer = await ConnectedAsync();
        Assert.Equal("Tecnico di prova", technician.TechnicianName);

        // RunContinuationsAsynchronously keeps the awaiting test from resuming on the connection's
        // event thread inside TrySetResult.
        var incoming = new TaskCompletionSource<(string Session, string Viewer, string? Name)>(TaskCreationOptions.RunContinuationsAsynchronously);
        // TrySetResult rather than SetResult, so a repeated event cannot throw inside the
        // connection's handler.
        customer.IncomingRequest += (s, v, _, n) => incoming.TrySetResult((s, v, n));
        var accepted = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        technician.SessionAccepted += s => accepted.TrySetResult(s);
        var control = new TaskCompletionSource<(string, ControlMessage)>(TaskCreationOptions.RunContinuationsAsynchronously);
        customer.ControlReceived += (s, m) => control.TrySetResult((s, m));

        var result = await technician.RequestConnectionAsync(customer.MyId!);
        Assert.True(result.Ok, result.Error);
        var request = await Within(incoming.Task);
        // The customer sees the session id returned to the technician, the technician's own id as
        // viewer, and the name from the stub settings.
        Assert.Equal((result.SessionId, technician.MyId, "Tecnico di prova"), request);

        Assert.True(await customer.RespondAsync(request.Session, accept: true));
        Assert.Equal(result.SessionId, await Within(accepted.Task));

        await technician.SendControlAsync(result.SessionId!, new ControlMessage("appunti", "ciao"));
        Assert.Equal((result.SessionId!, new ControlMessage("appunti", "ciao")), await Within(control.Task));
    }

    [Fact]
    public async Task RefusedRequestReachesTheViewer()
    {
        await using var technician = await ConnectedAsync(TechnicianCode);
        await using var customer = await ConnectedAsync();
        // The refusal is sent from inside the event handler, and the returned task is discarded.
        customer.IncomingRequest += (s, _, _, _) => customer.RespondAsync(s, accept: false);
        var rejected = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        technician.SessionRejected += (s, reason) => rejected.TrySetResult(s + " " + reason);

        var result = await technician.RequestConnectionAsync(customer.MyId!);
        Assert.True(result.Ok, result.Error);
        Assert.Equal(result.SessionId + " Il cliente ha rifiutato la connessione.", await Within(rejected.Task));
    }
}
