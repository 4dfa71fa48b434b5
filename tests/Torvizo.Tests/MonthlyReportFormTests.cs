/*
 * Tests MonthlyReportForm in two ways. SafeName gives a usable Windows file name. BuildAsync
 * builds one customer's monthly HTML from data sent to the StubServer fixture: two PCs for two
 * customers each get the same service report, with a changed name and CPU peak, plus a completed
 * clean-up command. The test checks that only the chosen customer's PC and its events appear.
 */
using Torvizo.Desktop;
using Torvizo.Shared;

namespace Torvizo.Tests;

public class MonthlyReportFormTests(StubServer server) : IClassFixture<StubServer>
{
    /// <summary>
    /// Forbidden characters become '_', trailing dots and spaces are dropped, reserved device names
    /// get a leading '_' even with an extension, and an empty title becomes "_".
    /// </summary>
    [Theory]
    [InlineData("Riepilogo marzo 2026 - Rossi: sede/uffici?", "Riepilogo marzo 2026 - Rossi_ sede_uffici_")]
    [InlineData("analisi PC. ", "analisi PC")]
    [InlineData("con", "_con")]
    [InlineData("COM1.txt", "_COM1.txt")]
    [InlineData("", "_")]
    public void SafeNameGivesANameWindowsAccepts(string title, string expected) =>
        Assert.Equal(expected, MonthlyReportForm.SafeName(title));

    [Fact]
    public async Task GathersTheMonthsProblemsAndWorkOfTheCustomersPcs()
    {
        await using var technician = new ServerConnection(server.Url, Guid.NewGuid().ToString("N"), "TEC-PROVA-1");
        var connect = technician.ConnectAsync();
        // Assert.Same fails if the 60-second delay finishes first.
        Assert.Same(connect, await Task.WhenAny(connect, Task.Delay(TimeSpan.FromSeconds(60))));
        var api = new HealthApi(technician.GetTechnicianHealthTicketAsync);
        var now = DateTimeOffset.UtcNow;
        // Il rapporto come lo fa il servizio (qui quasi tutte le fonti di Windows mancano).
        using var service = new AgentService();
        // The report comes from an AgentService given an empty list.
        var built = service.BuildReport([]);
        foreach (var (id, customer) in new[] { ("111111111", "Rossi srl"), ("222222222", "Bianchi spa") })
        {
            await api.SaveSettingsAsync(id, new HealthSettings(customer));
            // Each PC gets its own computer name and a CPU peak of 95, which the HTML must show as
            // a hot processor.
            await api.SendReportAsync(id, built with { Pc = built.Pc! with { Computer = "PC-" + id }, Temps = built.Temps! with { CpuMax = 95 } },
                false, CancellationToken.None);
            var command = new RemoteCommand(Guid.NewGuid().ToString("N"), id, "pulizia", new(), now, now.AddDays(7));
            await api.QueueCommandAsync(command, CommandKinds.Describe(command));
            // A successful result is recorded for the queued command, so it counts as work done in
            // the month.
            await api.SendResultAsync(id, new CommandResult(command.Id, "riuscito", now, now, 0, ""), CancellationToken.None);
        }

        var statuses = await api.ListAsync();
        // A form puts the WinForms context on this thread, with no message loop here to run the awaits.
        var context = SynchronizationContext.Current;
        using var form = new MonthlyReportForm(api, statuses);
        // Without this, awaits inside BuildAsync would wait for a message loop that never runs.
        SynchronizationContext.SetSynchronizationContext(context);
        // The month is taken in Rome time, matching the range the report uses.
        var month = TimeZoneInfo.ConvertTime(now, TimeZoneInfo.FindSystemTimeZoneById("Europe/Rome"));
        var html = await form.BuildAsync(month.Year, month.Month, "Rossi srl");
        Assert.Contains("PC-111111111", html);
        Assert.DoesNotContain("PC-222222222", html);
        Assert.Contains("Processore caldo: fino a 95", html);
        Assert.Contains("Pulizia dei file temporanei", html);
    }
}
