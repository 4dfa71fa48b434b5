/*
 * Runs the desktop startup paths for real. They cover LocalServer launching or reusing the server
 * binary copied beside the tests, the main window showing its id, the wait for an earlier process
 * after an update, and closing at session end. Ports come from FreePort, and readiness is polled
 * with WaitFor and Answers because the server starts asynchronously. Tests that run a form report
 * back through SetData and GetData, because Application.Run blocks until the form closes.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Torvizo.Desktop;

namespace Torvizo.Tests;

// The local server and the main window, as Program.Main starts them (one class: LocalServer is static).
public class StartTests
{
    static readonly string Server = Path.Combine(AppContext.BaseDirectory, "server", "TorvizoServer");

    /// <summary>
    /// Binding port 0 makes the OS pick a free loopback port. The listener is then stopped so the
    /// caller can bind the same number.
    /// </summary>
    internal static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    static bool Answers(int port)
    {
        try
        {
            using var client = new TcpClient();
            // Wait(1000) gives up after one second. A refused connection faults the task, Wait
            // throws AggregateException, and the catch turns that into false.
            return client.ConnectAsync(IPAddress.Loopback, port).Wait(1000) && client.Connected;
        }
        catch { return false; }
    }

    static bool WaitFor(Func<bool> condition)
    {
        // Polls every 200 ms for up to 60 seconds. The condition is checked once more at the end,
        // so one that became true right at the deadline still passes.
        var until = DateTime.UtcNow.AddSeconds(60);
        while (!condition() && DateTime.UtcNow < until) Thread.Sleep(200);
        return condition();
    }

    [Fact]
    public void StartsTheServerBesideTheProgramWhenNothingAnswersAndStopsIt()
    {
        var port = FreePort();
        LocalServer.EnsureRunning($"http://127.0.0.1:{port}");
        try
        {
            Assert.True(WaitFor(() => Answers(port)));
        }
        finally { LocalServer.StopIfStartedByUs(); }
        // The port must stop answering, which shows the process EnsureRunning launched is the one
        // that was stopped.
        Assert.True(WaitFor(() => !Answers(port)));
    }

    [Fact]
    public void LeavesAServerItDidNotStartRunning()
    {
        var port = FreePort();
        // This server is started directly by the test rather than through LocalServer, with its
        // own folder as working directory.
        using var running = Process.Start(new ProcessStartInfo(Server, $"--urls http://127.0.0.1:{port}") { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(Server)! })!;
        try
        {
            Assert.True(WaitFor(() => Answers(port)));
            // The URL says localhost while the server was given 127.0.0.1. EnsureRunning must
            // still find it, and StopIfStartedByUs must leave it alive.
            LocalServer.EnsureRunning($"http://localhost:{port}");
            LocalServer.StopIfStartedByUs();
            Assert.False(running.HasExited);
            Assert.True(Answers(port));
        }
        finally { running.Kill(); }
    }

    [Fact]
    public void MainFormShowsTheIdTheServerGave()
    {
        // In a domain of its own: Mono's Windows Forms serves one UI thread, and tests beside make theirs.
        var domain = AppDomain.CreateDomain("MainForm", null, AppDomain.CurrentDomain.SetupInformation);
        try
        {
            domain.DoCallBack(ShowMainForm);
            // Nine digits: the raw id from settings, not its formatted label text.
            Assert.Matches("^[0-9]{9}$", (string?)domain.GetData("shown"));
        }
        finally { AppDomain.Unload(domain); }
    }

    static void ShowMainForm()
    {
        UnattendedTests.UseTempFolder(); // a PC without unattended access
        var url = $"http://127.0.0.1:{FreePort()}";
        LocalServer.EnsureRunning(url);
        // A random profile name, 20 hex digits after the prefix, keeps this run's settings file
        // apart from any other. The finally block deletes it.
        var settings = AppSettings.Load("prova" + Guid.NewGuid().ToString("N").Substring(0, 20));
        settings.ServerUrl = url;
        try
        {
            using var form = new MainForm(settings, StartupOptions.Parse([]));
            var timer = new System.Windows.Forms.Timer { Interval = 200 };
            var until = DateTime.UtcNow.AddSeconds(60);
            timer.Tick += (_, _) =>
            {
                // The id counts as shown only once settings.LastKnownId is set and some label
                // contains its FormatId form.
                var shown = settings.LastKnownId is { } id && Labels(form).Contains(MainForm.FormatId(id)) ? id : null;
                AppDomain.CurrentDomain.SetData("shown", shown);
                // Closing the form ends Application.Run. On timeout, shown stays null and the
                // assertion fails.
                if (shown is not null || DateTime.UtcNow > until) { timer.Stop(); form.Close(); }
            };
            timer.Start();
            Application.Run(form);
        }
        finally
        {
            LocalServer.StopIfStartedByUs();
            File.Delete(settings.FilePath);
        }
    }

    [Fact]
    public void AfterAnUpdateWaitsForTheOldProcess()
    {
        // A process this one did not start: the shell's child, left running when the shell ends.
        using var shell = Process.Start(new ProcessStartInfo("sh", "-c \"sleep 3 >/dev/null & echo $!\"") { UseShellExecute = false, RedirectStandardOutput = true })!;
        var domain = AppDomain.CreateDomain("Main", null, AppDomain.CurrentDomain.SetupInformation);
        // The pid crosses into the other domain as domain data, and the callback reads it back
        // with GetData there.
        domain.SetData("pid", shell.StandardOutput.ReadLine());
        var watch = Stopwatch.StartNew();
        try
        {
            // --agente without unattended access ends at once, after the wait.
            domain.DoCallBack(() =>
            {
                UnattendedTests.UseTempFolder();
                // Main is non-public, so it is reached by reflection. The string array is wrapped
                // in an object array as its single argument.
                typeof(MainForm).Assembly.GetType("Torvizo.Desktop.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!
                    .Invoke(null, [new[] { "--dopo-aggiornamento", (string)AppDomain.CurrentDomain.GetData("pid"), "--agente" }]);
            });
        }
        finally { AppDomain.Unload(domain); }
        // At least 2.5 seconds shows Main waited for the 3-second sleep to end, and 20 seconds
        // bounds that wait.
        Assert.InRange(watch.Elapsed.TotalSeconds, 2.5, 20);
    }

    [Fact]
    public void MainFormClosesWhenTheSessionEndsWithChiudiAFineSessione()
    {
        var domain = AppDomain.CreateDomain("MainForm", null, AppDomain.CurrentDomain.SetupInformation);
        try
        {
            domain.DoCallBack(EndSession);
            Assert.Equal(true, domain.GetData("closed"));
        }
        finally { AppDomain.Unload(domain); }
    }

    static void EndSession()
    {
        UnattendedTests.UseTempFolder();
        var url = $"http://127.0.0.1:{FreePort()}";
        LocalServer.EnsureRunning(url);
        var settings = AppSettings.Load("prova" + Guid.NewGuid().ToString("N").Substring(0, 20));
        settings.ServerUrl = url;
        // Il codice tecnico di stubs/server/settings.json.
        var technician = new ServerConnection(url, Guid.NewGuid().ToString("N"), "TEC-PROVA-1");
        try
        {
            using var form = new MainForm(settings, StartupOptions.Parse(["--chiudi-a-fine-sessione"]));
            var timer = new System.Windows.Forms.Timer { Interval = 200 };
            var until = DateTime.UtcNow.AddSeconds(60);
            string? sessionId = null;
            // The tick handler is async and the timer keeps ticking during its awaits. asked makes
            // the connect-and-request step run once, and ending does the same for EndSessionAsync.
            bool asked = false, ending = false;
            timer.Tick += async (_, _) =>
            {
                // On timeout the form is closed, and closed is later reported false because until
                // has passed.
                if (DateTime.UtcNow > until) { timer.Stop(); form.Close(); return; }
                if (!asked && settings.LastKnownId is { } id)
                {
                    asked = true;
                    await technician.ConnectAsync();
                    sessionId = (await technician.RequestConnectionAsync(id)).SessionId;
                }
                // The customer accepts; once the banner shows, the technician ends the session.
                foreach (var consent in Application.OpenForms.OfType<ConsentForm>().ToList()) { consent.DialogResult = DialogResult.Yes; consent.Close(); }
                if (!ending && sessionId is not null && Application.OpenForms.OfType<SessionBanner>().Any())
                {
                    ending = true;
                    await technician.EndSessionAsync(sessionId);
                }
            };
            timer.Start();
            Application.Run(form);
            timer.Stop();
            // True only if the session was ended and the form closed before the deadline.
            AppDomain.CurrentDomain.SetData("closed", ending && DateTime.UtcNow <= until);
        }
        finally
        {
            // Waits at most 10 seconds for the technician connection to close, so a hung dispose
            // cannot stall the test.
            technician.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(10));
            LocalServer.StopIfStartedByUs();
            File.Delete(settings.FilePath);
        }
    }

    /// <summary>
    /// Walks the control tree depth-first. For each control it yields its text if it is a Label, or
    /// an empty string otherwise, ahead of its children's texts.
    /// </summary>
    static IEnumerable<string> Labels(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(c => Labels(c).Prepend(c is Label ? c.Text : ""));
}
