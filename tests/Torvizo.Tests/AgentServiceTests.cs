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
}
