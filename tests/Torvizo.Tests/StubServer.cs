/*
 * Launches the Torvizo.ServerStub build under dotnet on a free loopback port. The constructor
 * blocks until GET / succeeds. Both output streams are collected so a startup failure can report
 * them. Dispose kills the process, and the constructor calls it itself before throwing.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Torvizo.Tests;

/// <summary>
/// Starts the server stand-in (stubs/server, built with the solution) on a free loopback port and stops it on
/// Dispose. Use it as a class fixture: <c>IClassFixture&lt;StubServer&gt;</c>, then <c>server.Url</c>.
/// </summary>
public sealed class StubServer : IDisposable
{
    private readonly Process _process;
    private readonly StringBuilder _output = new();

    public string Url { get; }

    public StubServer()
    {
        var root = AppDomain.CurrentDomain.BaseDirectory;
        // Climbs from the test output folder until a directory holding Torvizo.sln is found. Past
        // the filesystem root, GetDirectoryName returns null and the loop throws.
        while (!File.Exists(Path.Combine(root, "Torvizo.sln")))
            root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar)) ?? throw new InvalidOperationException("Torvizo.sln non trovato.");
        var dll = Path.Combine(root, "stubs", "server", "bin", "Debug", "net10.0", "Torvizo.ServerStub.dll");

        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // The listener only picks a free port number, which is released before the server binds to
        // it.
        listener.Stop();
        Url = $"http://127.0.0.1:{port}";

        var start = new ProcessStartInfo("dotnet", $"\"{dll}\" --urls {Url}")
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
        };
        _process = Process.Start(start)!;
        // Output events arrive on other threads, so appends are serialized on the builder itself.
        // The failure message takes the same lock before reading it.
        _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();

        // Generous: the machine may be busy building.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        var deadline = DateTime.UtcNow.AddSeconds(90);
        while (true)
        {
            try
            {
                // Result wraps a refused connection or a timeout in AggregateException. That
                // exception is swallowed, so the loop retries after 200 ms.
                if (http.GetAsync(Url + "/").Result.IsSuccessStatusCode) return;
            }
            catch (AggregateException) { }
            // Gives up when the process has died or 90 seconds have passed.
            if (_process.HasExited || DateTime.UtcNow > deadline)
            {
                Dispose();
                lock (_output) throw new InvalidOperationException("Il server di prova non risponde: " + _output);
            }
            Thread.Sleep(200);
        }
    }

    public void Dispose()
    {
        try
        {
            if (!_process.HasExited) _process.Kill();
            // InvalidOperationException covers a process already gone or no longer associated with
            // this object.
            _process.WaitForExit(10_000);
        }
        catch (InvalidOperationException) { }
        _process.Dispose();
    }
}
