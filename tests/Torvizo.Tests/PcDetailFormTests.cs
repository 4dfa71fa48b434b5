/*
 * Builds PcDetailForm without any network and checks that ShowReport puts the report from
 * AgentService into its list views.
 */
using Torvizo.Desktop;
using Torvizo.Shared;

namespace Torvizo.Tests;

public class PcDetailFormTests
{
    [Fact]
    public void ShowsTheReportThatTheServiceBuilds()
    {
        using var service = new AgentService();
        var report = service.BuildReport([]);
        // The ticket source always gives null and port 1 is never connected; ShowReport only needs
        // the report.
        var api = new HealthApi(() => Task.FromResult<HealthTicket?>(null));
        var server = new ServerConnection("http://127.0.0.1:1", Guid.NewGuid().ToString("N"), null);
        using var form = new PcDetailForm(server, api, new HealthStatus("123456789", new HealthSettings("Rossi srl"), "verde", [], null, "PC"), _ => Task.CompletedTask);
        form.ShowReport(report);
        // Collects every control in the form, nested ones included.
        IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));
        // Each row becomes "text|first sub-item" so it can be matched as a string.
        var rows = All(form).OfType<ListView>().SelectMany(l => l.Items.Cast<ListViewItem>()).Select(i => i.Text + "|" + i.SubItems[1].Text).ToList();
        Assert.Contains("Antivirus|nessuno trovato", rows);
        Assert.Contains("Computer|" + Environment.MachineName, rows);
        // Every volume in the report must have a row starting with its letter and a colon.
        Assert.Contains(report.Volumes!, v => rows.Any(r => r.StartsWith(v.Letter + ":|")));
    }
}
