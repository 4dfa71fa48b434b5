/*
 * Connects a host FileTransfer and a technician FileTransfer directly: each one's send delegate
 * calls the other's Handle. Messages arrive synchronously and in order, and no network is
 * involved. The tests cover a full download, a corrupted hash, a refused unsolicited offer,
 * renaming on a name clash and a failing cloud upload. HOME is redirected to a temporary folder so
 * that received files land in its Downloads, and the "HOME" collection runs these tests alone.
 * _toTech lets a test rewrite or watch messages going to the technician. _ticket supplies the
 * upload ticket each side asks for.
 */
using System.Net;
using Torvizo.Desktop;
using Torvizo.Shared;

namespace Torvizo.Tests;

// HOME points at a folder of the test while it runs: no other test may run meanwhile.
[CollectionDefinition("HOME", DisableParallelization = true)]
public class HomeCollection { }

/// <summary>The host's and the technician's FileTransfer joined back to back, as the session's
/// control messages join them; the receive folder is the Downloads of $HOME (stubs/winapi).</summary>
[Collection("HOME")]
public class FileTransferTests : IDisposable
{
    /// <summary>
    /// Root of everything the test writes, unique per instance and deleted in Dispose.
    /// </summary>
    readonly string _root = Path.Combine(Path.GetTempPath(), "torvizo-ft-" + Guid.NewGuid().ToString("N"));
    readonly string? _home = Environment.GetEnvironmentVariable("HOME");
    readonly FileTransfer _host, _tech;
    /// <summary>
    /// Every message the technician sends, locked because sends may come from other threads.
    /// </summary>
    readonly List<ControlMessage> _fromTech = new();
    /// <summary>
    /// Identity by default; tests replace it to alter or watch host-to-technician messages.
    /// </summary>
    Func<ControlMessage, ControlMessage> _toTech = m => m;
    /// <summary>
    /// No ticket by default, so transfers go over the control messages rather than a cloud bucket.
    /// </summary>
    Func<string, Task<FileTicket?>> _ticket = _ => Task.FromResult<FileTicket?>(null);

    public FileTransferTests()
    {
        Directory.CreateDirectory(Path.Combine(_root, "home", "Downloads"));
        Environment.SetEnvironmentVariable("HOME", Path.Combine(_root, "home"));
        // _tech is assigned on the next line; the lambda reads it only when the host sends, which
        // happens after construction.
        _host = new FileTransfer(m => { _tech!.Handle(_toTech(m)); return Task.CompletedTask; }, isHost: true, ticket: id => _ticket(id));
        _tech = new FileTransfer(m => { lock (_fromTech) _fromTech.Add(m); _host.Handle(m); return Task.CompletedTask; }, isHost: false, ticket: id => _ticket(id));
    }

    public void Dispose()
    {
        _host.Dispose(); _tech.Dispose();
        Environment.SetEnvironmentVariable("HOME", _home);
        // Deletion errors are ignored so a file still held open cannot fail the test.
        try { Directory.Delete(_root, true); } catch { }
    }

    /// <summary>
    /// Received files go to a "Torvizo Helper" folder inside the redirected Downloads.
    /// </summary>
    string ReceiveFolder => Path.Combine(_root, "home", "Downloads", "Torvizo Helper");

    string HostFile(string name, int size)
    {
        var bytes = new byte[size];
        // Seeding with the size makes the content repeatable from run to run.
        new Random(size).NextBytes(bytes);
        Directory.CreateDirectory(Path.Combine(_root, "pc"));
        var path = Path.Combine(_root, "pc", name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    static Task<(string? File, string? Error)> Received(FileTransfer side)
    {
        var done = new TaskCompletionSource<(string?, string?)>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Completes only on the receiving side's Finished, ignoring the sender's own end.
        side.Finished += (_, _, file, error, receiving) => { if (receiving) done.TrySetResult((file, error)); };
        return done.Task;
    }

    static async Task<T> Within<T>(Task<T> task)
    {
        if (await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(60))) != task) throw new TimeoutException();
        return await task;
    }

    [Fact]
    public async Task FileAskedByTechnicianArrivesWhole()
    {
        var source = HostFile("foto.jpg", 300_000); // more than three pieces
        var received = Received(_tech);
        // The technician asks the host for the file, and the host sends it back through the same
        // pair of delegates.
        await _tech.RequestFileAsync(source);
        var (file, error) = await Within(received);
        Assert.Null(error);
        Assert.Equal(Path.Combine(ReceiveFolder, "foto.jpg"), file);
        Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(file!));
    }

    [Fact]
    public async Task FileWithWrongHashIsDroppedAndTheSenderTold()
    {
        // Keeps the first 33 characters of the end message and appends 64 zeros, so the hash it
        // carries no longer matches the data.
        _toTech = m => m.Kind == "file-fine" ? m with { Text = m.Text!.Substring(0, 33) + new string('0', 64) } : m;
        var sent = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The host learns about the failure through the technician's reply, so both sides report
        // the same text.
        _host.Finished += (_, _, _, error, receiving) => { if (!receiving) sent.TrySetResult(error); };
        var received = Received(_tech);
        await _tech.RequestFileAsync(HostFile("conti.xlsx", 1000));
        Assert.Equal("Il file è arrivato danneggiato: riprova.", (await Within(received)).Error);
        Assert.Equal("Il file è arrivato danneggiato: riprova.", await Within(sent.Task));
        // The damaged file is removed rather than left half-written.
        Assert.Empty(Directory.GetFileSystemEntries(ReceiveFolder));
    }

    [Fact]
    public async Task UnsolicitedOfferToTechnicianIsRefused()
    {
        var piece = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The first piece reaching the technician marks the point where its answer to the offer
        // must already exist.
        _toTech = m => { if (m.Kind == "file-pezzo") piece.TrySetResult(true); return m; };
        bool progress = false;
        _tech.Progress += (_, _, _, _, _) => progress = true;
        // The host sends a file the technician never asked for.
        _ = _host.SendFileAsync(HostFile("virus.exe", 1000));
        await Within(piece.Task);
        // Delivery is direct and in order: the technician has handled the offer by now.
        Assert.Empty(_fromTech);
        Assert.False(progress);
        // The folder is not even created, so nothing was written.
        Assert.False(Directory.Exists(ReceiveFolder));
    }

    [Fact]
    public async Task FileSentToHostTakesUniqueNameWhenTaken()
    {
        // A file already has the same name, so the incoming one must not overwrite it.
        Directory.CreateDirectory(ReceiveFolder);
        File.WriteAllText(Path.Combine(ReceiveFolder, "note.txt"), "già qui");
        var received = Received(_host);
        await _tech.SendFileAsync(HostFile("note.txt", 10));
        var (file, error) = await Within(received);
        Assert.Null(error);
        // The first free name adds " (2)" before the extension.
        Assert.Equal(Path.Combine(ReceiveFolder, "note (2).txt"), file);
        Assert.Equal("già qui", File.ReadAllText(Path.Combine(ReceiveFolder, "note.txt")));
    }

    [Fact]
    public async Task FailedCloudUploadIsReportedToBothSides()
    {
        // The bucket answers, but refuses every part after a second, while all three upload slots are busy.
        var url = $"http://127.0.0.1:{StartTests.FreePort()}";
        using var bucket = new HttpListener();
        bucket.Prefixes.Add(url + "/");
        bucket.Start();
        _ = Task.Run(async () =>
        {
            while (bucket.IsListening)
            {
                var c = await bucket.GetContextAsync();
                _ = Task.Run(async () =>
                {
                    c.Request.InputStream.CopyTo(Stream.Null);
                    // Each PUT is held one second and then refused with 403; other methods get an
                    // empty success.
                    if (c.Request.HttpMethod == "PUT") { await Task.Delay(1000); c.Response.StatusCode = 403; }
                    c.Response.Close();
                });
            }
        });
        // Every request gets a ticket pointing at the local bucket.
        _ticket = _ => Task.FromResult<FileTicket?>(new FileTicket(url, "prova", 0, "firma"));
        // Lets the technician use the cloud upload path instead of control messages.
        _tech.PeerSupportsR2 = true;
        var sent = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        _tech.Finished += (_, _, _, error, receiving) => { if (!receiving) sent.TrySetResult(error); };
        var received = Received(_host);
        await _tech.SendFileAsync(HostFile("video.mp4", 3 * 8 * 1024 * 1024 + 1)); // four parts
        Assert.Equal("Caricamento su R2 non riuscito (errore 403).", await Within(sent.Task));
        // The receiving host only learns that the other side cancelled.
        Assert.Equal("Trasferimento annullato dall'altro computer.", (await Within(received)).Error);
        Assert.Empty(Directory.GetFileSystemEntries(ReceiveFolder));
    }
}
