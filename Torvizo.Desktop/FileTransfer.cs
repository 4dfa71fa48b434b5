using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Buffers.Binary;
using Torvizo.Shared;
using System.Net.Http;

namespace Torvizo.Desktop;

/// <summary>
/// Streaming of files between the technician and the other participant over the control channel.
/// Uploads go out in base64 chunks as fast as the control channel accepts them (backpressure via flow acks
/// so a slow PC does not buffer a 2 GB file in memory). Downloads are written to disk as they arrive.
/// This class only talks in fixed message kinds (file-*), and the technician's side accepts a file only
/// after asking for it explicitly.
/// </summary>
public sealed class FileTransfer : IDisposable
{
    // End-to-end encrypted transfer over Cloudflare R2: uploads a file in 8 MB pieces (AES-256-GCM) of which
    // the server holds neither key nor content. Used when the peer supports it and the endpoint is reachable.
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };

    /// <summary>Capability a peer announces when it can take transfers through R2.</summary>
    public const string Capability = "file-r2";

    /// <summary>Whether the peer side supports the R2 path (the transfer still falls back to chat if the
    /// endpoint turns out not to be reachable from this network).</summary>
    public volatile bool PeerSupportsR2;
    private bool? _r2Reachable;

    public void OnPeerCapabilities(string? capabilities)
        => PeerSupportsR2 = (capabilities ?? "").Split(',').Contains(Capability);

    private readonly Func<ControlMessage, Task> _send;
    private readonly UserContext _user;
    private readonly bool _isHost;
    private readonly Func<string, Task<FileTicket?>>? _ticket;
    private readonly ConcurrentDictionary<string, Outgoing> _out = new();
    private readonly ConcurrentDictionary<string, Incoming> _in = new();
    private readonly ConcurrentDictionary<string, string> _requested = new(); // ids of our own download requests → expected file name
    private readonly CancellationTokenSource _stop = new();

    /// <summary>UI callbacks, always invoked with no lock held. Direction: true = receiving, false = sending.</summary>
    public event Action<string, string, long, long, bool>? Progress;     // (id, name, sent, total, receiving)
    /// <summary>Ends one transfer, ok or not. error == null means it worked; file set only for received files.</summary>
    public event Action<string, string, string?, string?, bool>? Finished; // (id, name, file, error, receiving)
    /// <summary>Folder listing answered by the host (toward the technician).</summary>
    public event Action<FileListing>? ListingReceived;
    /// <summary>A sentence for the participant about what the technician is doing with the files of this PC.</summary>
    public event Action<string>? Activity;

    public FileTransfer(Func<ControlMessage, Task> send, bool isHost, UserContext? user = null,
        Func<string, Task<FileTicket?>>? ticket = null)
    {
        _send = send; _isHost = isHost; _user = user ?? UserContext.Current; _ticket = ticket;
    }

    /// <summary>A fresh endpoint ticket, asked to the control server when the transfer starts.</summary>
    private async Task<FileTicket?> TicketAsync(string id)
    {
        if (_ticket is null) return null;
        // Any failure or a 15-second wait yields null, which sends the transfer down the
        // in-channel path.
        try { return await _ticket(id).WaitAsync(TimeSpan.FromSeconds(15)); }
        catch { return null; }
    }

    /// <summary>Whether the endpoint answers from this network; asked once, then remembered.</summary>
    private async Task<bool> R2ReachableAsync(FileTicket t)
    {
        // Once probed, the answer holds for the life of this instance.
        if (_r2Reachable is { } known) return known;
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            using var r = await Http.GetAsync(t.Url + "/", cts.Token);
            _r2Reachable = r.IsSuccessStatusCode;
        }
        catch { _r2Reachable = false; }
        return _r2Reachable.Value;
    }

    private static string PartUrl(FileTicket t, long part)
        => $"{t.Url}/p/{t.Prefix}/{part}?exp={t.Expires}&sig={t.Signature}";

    /// <summary>AES-GCM nonce of a part: its index in the last four bytes, big endian.</summary>
    private static byte[] Nonce(long part)
    {
        byte[] nonce = new byte[12];
        // The part index alone is a safe nonce because every file gets its own random key, so no
        // nonce repeats under one key. At 8 MB per part, the 4 GB cap gives at most 512 parts,
        // well inside the four bytes.
        BinaryPrimitives.WriteUInt32BigEndian(nonce.AsSpan(8), (uint)part);
        return nonce;
    }

    /// <summary>Up to four attempts with a growing pause; 403, 404 and 413 are final at once.</summary>
    private static async Task<HttpResponseMessage> RetryAsync(Func<HttpRequestMessage> make, CancellationToken token)
    {
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                // The request is rebuilt on every attempt because an HttpRequestMessage cannot be
                // sent twice.
                var r = await Http.SendAsync(make(), token);
                // 403, 404 and 413 will not change on a retry, so they come back at once. On the
                // fourth attempt, any response is returned as is.
                if (r.IsSuccessStatusCode || attempt >= 4 || (int)r.StatusCode is 403 or 404 or 413) return r;
                r.Dispose();
            }
            catch (HttpRequestException) when (attempt < 4) { }
            catch (TaskCanceledException) when (attempt < 4 && !token.IsCancellationRequested) { }
            // The pauses are 2, 4 and 6 seconds between the four attempts.
            await Task.Delay(TimeSpan.FromSeconds(attempt * 2), token);
        }
    }

    /// <summary>True if the kind belongs to this exchange.</summary>
    public static bool IsFileKind(string kind) => kind.StartsWith("file-", StringComparison.Ordinal);

    /// <summary>Send a file of this PC to the other side; id is given when answering one of its requests.</summary>
    public Task SendFileAsync(string path, string? id = null)
    {
        id ??= Guid.NewGuid().ToString("N");
        return Task.Run(async () =>
        {
            string name = CleanName(Path.GetFileName(path));
            FileStream? stream = null;
            string? error = null;
            try
            {
                // Sharing ReadWrite and Delete lets a file still held open by another program be
                // read.
                stream = _user.Run(() => new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete, 64 * 1024, FileOptions.SequentialScan));
                // A seekable stream is required because the offer announces Length before any byte
                // is read.
                if (!stream.CanSeek) error = "Questo non è un file normale.";
                else if (stream.Length > ControlKinds.MaxFileBytes) error = "File troppo grande (massimo 4 GB).";
            }
            catch (Exception ex) { error = "Impossibile aprire il file: " + ex.Message; }
            if (error is not null || stream is null)
            {
                stream?.Dispose();
                error ??= "Impossibile aprire il file.";
                Finished?.Invoke(id, name, null, error, false);
                await SafeSend(new ControlMessage(ControlKinds.FileResult, id + ":" + error));
                return;
            }
            var o = new Outgoing(id, name, stream);
            // A second send with an id already in flight is dropped.
            if (!_out.TryAdd(id, o)) { stream.Dispose(); return; }
            await SendLoopAsync(o);
        });
    }

    private static bool ValidId(string? id)
        => id is { Length: 32 } && id.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>Upload in pieces: never a serialization buffer that scales with file size. Every piece must be
    /// acknowledged before the next ones are released beyond a small window, which is the same backpressure
    /// the control channel has.</summary>
    private const int ChunkSize = ControlKinds.FileChunkBytes; // 96 KB, 128 KB once in base64
    /// <summary>Pieces in flight while sending. One at a time stalls on every round trip between the two PCs;
    /// this window keeps the wire busy while still bounding memory and the acknowledgement backlog.
    /// The receiver never writes pieces to disk out of order.</summary>
    private const int Window = ControlKinds.FileWindow;

    private async Task SendLoopAsync(Outgoing o)
    {
        FileTicket? ticket = null;
        string? error = null;
        try
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token, o.Cancel.Token);
            var token = linked.Token;
            long total = o.Stream.Length;

            // Fast path: relayed upload straight to R2, falling back to the in-channel transfer below if the
            // ticket or the endpoint is unavailable from this network.
            if (PeerSupportsR2 && (ticket = await TicketAsync(o.Id)) is not null
                && await R2ReachableAsync(ticket))
            {
                error = await SendR2Async(o, ticket, total, token);
                return;
            }

            await _send(new ControlMessage(ControlKinds.FileOffer,
                JsonSerializer.Serialize(new FileOffer(o.Id, o.Name, total))));

            using IncrementalHash sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            byte[] buffer = new byte[ChunkSize];
            long index = 0, sent = 0;
            void Notify() => Progress?.Invoke(o.Id, o.Name, sent, total, false);
            while (true)
            {
                // The receiver acknowledges as it WRITES, not as it receives, so the gap below can only grow
                // while the disk keeps up: the memory held waiting for acknowledgements is bounded by Window.
                while (index - Interlocked.Read(ref o.Acked) > Window)
                {
                    if (!await o.Signal.WaitAsync(TimeSpan.FromSeconds(20), token))
                        throw new TimeoutException(index == 0 || o.Acked < 0
                            ? "L'altro computer non risponde: forse ha una versione di Torvizo Helper senza trasferimento file."
                            : "Trasferimento fermo: l'altro computer non risponde più.");
                    if (o.RemoteError is { } statusError) throw new IOException(statusError);
                }
                if (o.RemoteError is { } refused) throw new IOException(refused);
                int n = await ReadFullAsync(o.Stream, buffer, token);
                if (n == 0) break;
                sha.AppendData(buffer, 0, n);
                // The piece index travels as Number. At 96 KB per piece, 4 GB is about 43,700
                // pieces, well inside an int.
                await _send(new ControlMessage(ControlKinds.FileChunk, o.Id + ":" + Convert.ToBase64String(buffer, 0, n), (int)index));
                index++; sent += n;
                Notify();
            }
            // Wait for the receiver to acknowledge that it wrote every piece.
            while (Interlocked.Read(ref o.Acked) < index - 1)
            {
                if (!await o.Signal.WaitAsync(TimeSpan.FromSeconds(20), token))
                    throw new TimeoutException("Trasferimento fermo: l'altro computer non risponde più.");
                if (o.RemoteError is { } refusedEnd) throw new IOException(refusedEnd);
            }
            await _send(new ControlMessage(ControlKinds.FileDone, o.Id + ":" + Convert.ToHexString(sha.GetHashAndReset())));
            // This waits for the receiver's hash check and its move to the final name.
            error = await o.Result.Task.WaitAsync(TimeSpan.FromSeconds(60), token); // other side confirms the hash and that it left the bin
        }
        catch (OperationCanceledException) { error = "Trasferimento annullato."; }
        catch (Exception ex) { error = ex.Message; }
        finally
        {
            o.Stream.Dispose();
            _out.TryRemove(o.Id, out _);
            // A local or remote cancel already ends both sides, so only other failures tell the
            // peer to drop its partial file.
            if (error is not null && error != "Trasferimento annullato.")
                SafeSend(new ControlMessage(ControlKinds.FileCancel, o.Id));
            Finished?.Invoke(o.Id, o.Name, null, error, false);
            // These are disposed last, after removal from _out. An acknowledgement that raced the
            // removal can still hit a disposed Signal, which Handle tolerates.
            o.Cancel.Dispose(); o.Signal.Dispose();
        }
    }

    /// <summary>Upload straight to the bucket: the media never passes through the control channel, 8 MB pieces
    /// sealed end to end (AES-256-GCM) with a fresh random key the server never sees, a few in flight, and the
    /// other PC downloads from the endpoint while this one is still uploading. Returns null when the other side
    /// confirmed (same hash), or its error message; throws when the upload itself fails.</summary>
    private async Task<string?> SendR2Async(Outgoing o, FileTicket ticket, long total, CancellationToken token)
    {
        // A fresh 32-byte key per file travels only inside the offer on the session channel, so
        // the bucket only ever holds sealed bytes.
        byte[] fileKey = RandomNumberGenerator.GetBytes(32);
        await _send(new ControlMessage(ControlKinds.FileOffer, JsonSerializer.Serialize(new FileOffer(
            o.Id, o.Name, total, Via: "r2", Key: Convert.ToBase64String(fileKey),
            PartBytes: ControlKinds.R2PartBytes))));
        using AesGcm aes = new(fileKey, 16);
        using IncrementalHash sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        const int parallelUploads = 3; // pieces uploading at once
        // This allows three PUTs at once, independently of the six-part lead over the
        // acknowledgements.
        using var slots = new SemaphoreSlim(parallelUploads);
        using var failed = CancellationTokenSource.CreateLinkedTokenSource(token);
        var pending = new List<Task>();
        var uploaded = new ConcurrentDictionary<long, string>(); // part → its URL, for cleanup
        string? uploadError = null;
        long part = 0, sent = 0;
        async Task UploadOne(long sequence, byte[] sealedPart, CancellationToken upToken)
        {
            try
            {
                try
                {
                    string url = PartUrl(ticket, sequence);
                    using var r = await RetryAsync(() => new HttpRequestMessage(HttpMethod.Put, url)
                        { Content = new ByteArrayContent(sealedPart) }, upToken);
                    if (!r.IsSuccessStatusCode) throw new IOException($"Caricamento su R2 non riuscito (errore {(int)r.StatusCode}).");
                    uploaded[sequence] = url;
                    await _send(new ControlMessage(ControlKinds.FilePart, o.Id, (int)sequence));
                    // The tag is subtracted so progress counts file bytes. Parts finish in any
                    // order, so the total is added atomically.
                    Progress?.Invoke(o.Id, o.Name, Interlocked.Add(ref sent, sealedPart.Length - 16), total, false);
                }
                catch (Exception ex)
                {
                    uploadError ??= ex is OperationCanceledException ? "Trasferimento annullato." : ex.Message;
                    // The first failure cancels the sibling uploads and the slot wait, so no more
                    // parts start.
                    try { failed.Cancel(); } catch { }
                    // Waking the main loop lets it see uploadError at once instead of waiting up
                    // to 120 s on a signal.
                    try { o.Signal.Release(); } catch { }
                }
            }
            finally { slots.Release(); }
        }
        try
        {
            while (true)
            {
                if (uploadError is not null) throw new IOException(uploadError);
                // This holds at most six parts ahead of the receiver's write cursor. With Acked at
                // -1, parts 0 to 5 go out before the first wait. The receiver aborts anything more
                // than 6 + 2 ahead of its own cursor.
                while (part - Interlocked.Read(ref o.Acked) > ControlKinds.R2Window)
                {
                    if (!await o.Signal.WaitAsync(TimeSpan.FromSeconds(120), token))
                        throw new TimeoutException("Trasferimento fermo: l'altro computer non scarica più.");
                    if (o.RemoteError is { } statusError) throw new IOException(statusError);
                    if (uploadError is not null) throw new IOException(uploadError);
                }
                if (o.RemoteError is { } refused) throw new IOException(refused);

                byte[] chunk = new byte[ControlKinds.R2PartBytes];
                int used = await ReadFullAsync(o.Stream, chunk, token);
                if (used == 0) break;
                sha.AppendData(chunk, 0, used);
                byte[] sealedPart = new byte[used + 16];
                // The 16-byte GCM tag goes right after the ciphertext, so a sealed part is always
                // its plain length plus 16. The receiver checks exactly this layout.
                aes.Encrypt(Nonce(part), chunk.AsSpan(0, used), sealedPart.AsSpan(0, used), sealedPart.AsSpan(used, 16));
                long sequence = part++;
                // A failed upload cancels this wait: its error, not a user's cancel, ends the send.
                try { await slots.WaitAsync(failed.Token); }
                catch (OperationCanceledException) when (uploadError is not null && !token.IsCancellationRequested)
                { throw new IOException(uploadError); }
                var upToken = failed.Token;
                pending.Add(Task.Run(() => UploadOne(sequence, sealedPart, upToken)));
                // Parts the receiver has acknowledged need no cleanup any more: removing them from a fresh
                // snapshot of the map is idempotent, however many acknowledgements arrived meanwhile.
                foreach (long k in uploaded.Keys.Where(k => k <= Interlocked.Read(ref o.Acked)).ToList())
                    uploaded.TryRemove(k, out _);
            }
            // Drain: wait for every upload, then for the receiver to have written every part.
            await Task.WhenAll(pending);
            if (uploadError is not null) throw new IOException(uploadError);
            while (Interlocked.Read(ref o.Acked) < part - 1)
            {
                if (!await o.Signal.WaitAsync(TimeSpan.FromSeconds(120), token))
                    throw new TimeoutException("Trasferimento fermo: l'altro computer non scarica più.");
                if (o.RemoteError is { } statusError) throw new IOException(statusError);
            }
            // An empty file has no parts for the receiver to fetch, so it waits for this -1
            // announcement before the hash.
            if (total == 0) // nothing was ever sent as pieces: tell the receiver it is empty
                await _send(new ControlMessage(ControlKinds.FilePart, o.Id, -1));
            await _send(new ControlMessage(ControlKinds.FileDone, o.Id + ":" + Convert.ToHexString(sha.GetHashAndReset())));
            // Every part is acknowledged by now, and the receiver deletes each part after
            // downloading it, so the finally has nothing left to delete.
            uploaded.Clear();
            return await o.Result.Task.WaitAsync(TimeSpan.FromSeconds(120), token);
        }
        finally
        {
            try { failed.Cancel(); } catch { }
            // Drain the uploads before cleaning up what they recorded, so no part is left behind on the server.
            try { await Task.WhenAll(pending); } catch { }
            // Deletions run without being awaited. They remove parts uploaded but never confirmed
            // as written.
            foreach (string url in uploaded.Values) _ = DeletePartAsync(url);
        }
    }

    private static async Task<int> ReadFullAsync(Stream s, byte[] buffer, CancellationToken token)
    {
        int used = 0;
        while (used < buffer.Length)
        {
            int n = await s.ReadAsync(buffer.AsMemory(used), token);
            if (n == 0) break;
            used += n;
        }
        return used;
    }

    /// <summary>Decide whether to take a message. Never throws: a malformed message from the other side does not kill the channel.</summary>
    public void Handle(ControlMessage m)
    {
        try
        {
            switch (m.Kind)
            {
                case ControlKinds.FileOffer:
                    OnOffer(m.Text);
                    break;
                case ControlKinds.FileChunk:
                    OnChunk(m.Text, m.Number);
                    break;
                case ControlKinds.FilePart:
                    OnPart(m.Text, m.Number);
                    break;
                case ControlKinds.FileAck:
                    // Acknowledgement from the receiver: how far its WRITING has got. Advances the sender window.
                    if (m.Text is { } ackId && _out.TryGetValue(ackId, out var sending))
                    {
                        // Acked only moves forward, so an older acknowledgement arriving late
                        // cannot shrink the window.
                        if (m.Number > Interlocked.Read(ref sending.Acked)) Interlocked.Exchange(ref sending.Acked, m.Number);
                        // Each acknowledgement releases once. The waiting loops re-check their
                        // condition, so extra releases only cause extra checks.
                        try { sending.Signal.Release(); } catch (ObjectDisposedException) { }
                    }
                    break;
                case ControlKinds.FileDone:
                    OnDone(m.Text);
                    break;
                case ControlKinds.FileResult:
                    // Final result: ok so the relaying side deletes its copy, anything else aborts transfers still in flight.
                    var outcome = Split(m.Text);
                    // A request the host could not even open arrives only as an outcome, never as
                    // an offer. It is reported here under the name asked for.
                    if (outcome is { id: { } requestedId, result: { } res } && !_out.ContainsKey(requestedId) && res != "ok"
                        && _requested.TryRemove(requestedId, out var reqName))
                    {
                        Finished?.Invoke(requestedId, reqName, null, Limits.CleanText(res, 300), true);
                        break;
                    }
                    if (outcome is { id: { } doneId, result: { } result } &&
                        _out.TryGetValue(doneId, out var doneOut))
                    {
                        if (result == "ok") doneOut.Result.TrySetResult(null);
                        else
                        {
                            doneOut.RemoteError = Limits.CleanText(result, 300) ?? "Errore sull'altro computer.";
                            doneOut.Result.TrySetResult(doneOut.RemoteError);
                            try { doneOut.Signal.Release(); } catch (ObjectDisposedException) { }
                        }
                    }
                    break;
                case ControlKinds.FileCancel:
                    if (m.Text is { } cancelId)
                    {
                        if (_out.TryGetValue(cancelId, out var cancelled)) cancelled.Cancel.Cancel();
                        if (_in.TryRemove(cancelId, out var dropped)) Abort(dropped, "Trasferimento annullato dall'altro computer.");
                    }
                    break;
                case ControlKinds.FileList:
                    if (_isHost) Task.Run(async () => await SendListingAsync(m.Text ?? ""));
                    else if (m.Text is { Length: > 0 } listingJson)
                    {
                        var listing = JsonSerializer.Deserialize<FileListing>(listingJson);
                        if (listing is not null)
                            ListingReceived?.Invoke(listing with { Path = listing.Path ?? "",
                                Items = (listing.Items ?? new()).Where(i => i is not null && i.N is not null).Take(5000).ToList(),
                                Error = Limits.CleanText(listing.Error, 300) });
                    }
                    break;
                case ControlKinds.FileGet:
                    if (_isHost && m.Text is { Length: > 0 } requestJson)
                    {
                        var req = JsonSerializer.Deserialize<FileRequest>(requestJson);
                        // Only paths of a sane length, a valid id, and no duplicate id.
                        if (req is { Path: { } p, Id: var requestId } && p.Length > 0 && p.Length <= 1000
                            && ValidId(requestId) && !_out.ContainsKey(requestId))
                        {
                            Activity?.Invoke("Il tecnico sta copiando dal tuo PC: " + Limits.CleanText(p, 260));
                            _ = SendFileAsync(p, requestId);
                        }
                    }
                    break;
            }
        }
        catch { }
    }

    private static (string id, string result)? Split(string? text)
    {
        int i = text?.IndexOf(':') ?? -1;
        // Only the first colon splits, so error texts that contain colons survive whole. i > 0
        // rejects an empty id.
        return i > 0 ? (text![..i], text[(i + 1)..]) : null;
    }

    private void OnOffer(string? json)
    {
        // A malformed offer is dropped without a reply.
        if (json is null) return;
        var offer = JsonSerializer.Deserialize<FileOffer>(json);
        if (offer is null || !ValidId(offer.Id) || _in.ContainsKey(offer.Id)) return;
        // Deliberate download: unsolicited sends from the technician are refused.
        if (!_isHost && !_requested.TryRemove(offer.Id, out _)) return;
        // At most four receipts run at once.
        if (_in.Count >= 4) { SafeSend(new ControlMessage(ControlKinds.FileResult, offer.Id + ":Troppi file in arrivo insieme: riprova tra poco.")); return; }
        string name = CleanName(offer.Name);
        if (offer.Size < 0 || offer.Size > ControlKinds.MaxFileBytes)
        {
            SafeSend(new ControlMessage(ControlKinds.FileResult, offer.Id + ":File troppo grande."));
            return;
        }
        byte[]? fileKey = null;
        if (offer.Via == "r2")
        {
            try { fileKey = Convert.FromBase64String(offer.Key ?? ""); } catch (FormatException) { }
            if (fileKey is not { Length: 32 } || offer.PartBytes is < 1024 * 1024 or > ControlKinds.R2PartBytes || _ticket is null)
            {
                SafeSend(new ControlMessage(ControlKinds.FileResult, offer.Id + ":Trasferimento via R2 non supportato da questo computer."));
                return;
            }
        }
        else if (offer.Via is not null) return; // unknown transports are refused by their silence, never guessed
        try
        {
            string folder = _user.ReceiveFolder();
            // The hidden temp name is built from the validated id. CleanName never returns a name
            // starting with a dot, so a delivered file cannot take this form.
            string temp = Path.Combine(folder, "." + offer.Id + ".parziale");
            // CreateNew fails instead of overwriting if a temp file for this id already exists.
            var stream = _user.Run(() => { Directory.CreateDirectory(folder); return new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024); });
            _in[offer.Id] = new Incoming
            {
                Id = offer.Id, Name = name, TempPath = temp, FinalFolder = folder, Size = offer.Size, Stream = stream,
                Key = fileKey, PartBytes = fileKey is null ? 0 : offer.PartBytes,
                Ticket = fileKey is null ? null : TicketAsync(offer.Id)
            };
            if (_isHost) Activity?.Invoke("Il tecnico ti sta mandando il file: " + name);
            Progress?.Invoke(offer.Id, name, 0, offer.Size, true);
            // An empty in-channel file has nothing to write, so it is acknowledged with -1
            // straight away.
            if (offer.Size == 0 && fileKey is null) SafeSend(new ControlMessage(ControlKinds.FileAck, offer.Id, -1));
        }
        catch (Exception ex)
        {
            SafeSend(new ControlMessage(ControlKinds.FileResult, offer.Id + ":Impossibile salvare il file: " + ex.Message));
            Finished?.Invoke(offer.Id, name, null, "Impossibile salvare il file: " + ex.Message, true);
        }
    }

    private void OnChunk(string? text, int number)
    {
        if (Split(text) is not { id: var id, result: var b64 } || !_in.TryGetValue(id, out var f)) return;
        try
        {
            // Pieces must arrive in strict index order, because the hash is built as they are
            // written.
            if (number != f.Next) throw new IOException("Pezzi arrivati in ordine sbagliato.");
            byte[] data = Convert.FromBase64String(b64);
            // Size is checked before writing, so a peer cannot grow the file past what it offered.
            if (f.Written + data.Length > f.Size) throw new IOException("Il file è più grande del previsto.");
            f.Stream.Write(data); f.Sha.AppendData(data); f.Written += data.Length;
            f.Next++;
            // Acknowledge the piece as soon as it is WRITTEN. Doing it on receive would let a fast network
            // fill this PC's memory with pieces faster than the disk can take them: with the acknowledgement
            // on the write, the sender's window bounds what can be in flight on both sides, on any disk.
            SafeSend(new ControlMessage(ControlKinds.FileAck, id, number));
            Progress?.Invoke(id, f.Name, f.Written, f.Size, true);
        }
        catch (Exception ex)
        {
            // Removing the transfer first makes every later piece with this id a no-op.
            _in.TryRemove(id, out _);
            Abort(f, ex.Message);
            SafeSend(new ControlMessage(ControlKinds.FileResult, id + ":" + ex.Message));
        }
    }

    /// <summary>One R2 part was uploaded (or an empty file was declared): download it off the receive loop,
    /// several parts in parallel, and write the parts to disk in order.</summary>
    private void OnPart(string? id, int number)
    {
        if (id is null || !_in.TryGetValue(id, out var incoming) || incoming.Key is null) return;
        // An empty R2 file has no parts, so the -1 announcement is answered with -1 straight away.
        if (number == -1 && incoming.Size == 0) { SafeSend(new ControlMessage(ControlKinds.FileAck, id, -1)); return; }
        lock (incoming.SeenGate)
        {
            // Re-announced parts are ignored so a part is never downloaded or written twice.
            // Indexes outside 0..Parts-1 are also ignored.
            if (number < 0 || number >= incoming.Parts || incoming.Seen.Contains(number)) return; // duplicate re-sends
            // The sender never uploads more than 6 parts ahead of the acknowledgements; a part further ahead
            // of the write cursor than that plus some slack is a sequence no conforming peer produces.
            if (number > Interlocked.Read(ref incoming.Next) + ControlKinds.R2Window + 2)
            {
                if (_in.TryRemove(id, out _))
                {
                    Abort(incoming, "Trasferimento interrotto: pezzi fuori sequenza.");
                    SafeSend(new ControlMessage(ControlKinds.FileResult, id + ":Pezzi fuori sequenza."));
                }
                return;
            }
            incoming.Seen.Add(number);
        }
        _ = Task.Run(async () =>
        {
            try
            {
                var token = incoming.Cancel.Token;
                await incoming.Downloads.WaitAsync(token);
                byte[] plain;
                try
                {
                    var ticket = await incoming.Ticket ?? throw new IOException("Il server non ha dato il permesso per scaricare il file.");
                    string url = PartUrl(ticket, number);
                    byte[] sealedPart;
                    using (var r = await RetryAsync(() => new HttpRequestMessage(HttpMethod.Get, url), token))
                    {
                        if (!r.IsSuccessStatusCode) throw new IOException($"Scaricamento non riuscito (errore {(int)r.StatusCode}).");
                        sealedPart = await r.Content.ReadAsByteArrayAsync(token);
                    }
                    _ = DeletePartAsync(url); // downloaded: no longer needed on the server
                    // The last part may be short. For example, with 20 MB and 8 MB parts, part 2
                    // expects min(8, 20 - 16) = 4 MB of plain bytes, so 4 MB + 16 sealed.
                    int expected = (int)Math.Min(incoming.PartBytes, incoming.Size - (long)number * incoming.PartBytes);
                    if (sealedPart.Length != expected + 16) throw new IOException("Pezzo del file di dimensione sbagliata.");
                    plain = new byte[expected];
                    using var aes = new AesGcm(incoming.Key, 16);
                    // A wrong key, nonce or tampered byte makes Decrypt throw
                    // CryptographicException, which is reported below as a damaged file.
                    aes.Decrypt(Nonce(number), sealedPart.AsSpan(0, expected), sealedPart.AsSpan(expected, 16), plain);
                }
                finally { incoming.Downloads.Release(); }
                // Drain every piece now contiguous with what is already on disk. Disk writes stay strictly in
                // index order even though the pieces downloaded in any order: what this PC hashes, what it
                // confirms receiving, and what it shows when the transfer closes must all be the same bytes
                // that will be delivered.
                long acked = -1;
                lock (incoming.Gate)
                {
                    // OnDone and Abort remove the id before taking Gate, so a part that finishes
                    // late is dropped instead of written to a closed stream.
                    if (!_in.ContainsKey(id)) return; // the transfer was already aborted
                    incoming.Ready[number] = plain;
                    // Next is advanced with Interlocked because OnPart reads it outside Gate for
                    // the sequence check.
                    while (incoming.Ready.Remove(incoming.Next, out byte[]? contiguous))
                    {
                        incoming.Stream.Write(contiguous);
                        incoming.Sha.AppendData(contiguous);
                        incoming.Written += contiguous.Length;
                        acked = incoming.Next;
                        Interlocked.Increment(ref incoming.Next);
                    }
                }
                // One acknowledgement covers the whole run of parts just written, naming the
                // highest index.
                if (acked >= 0)
                {
                    await SafeSend(new ControlMessage(ControlKinds.FileAck, id, (int)acked));
                    Progress?.Invoke(id, incoming.Name, incoming.Written, incoming.Size, true);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                if (_in.TryRemove(id, out _))
                {
                    Abort(incoming, ex is CryptographicException ? "Il file è arrivato danneggiato: riprova." : ex.Message);
                    await SafeSend(new ControlMessage(ControlKinds.FileResult, id + ":" + (ex is CryptographicException ? "Pezzo danneggiato." : ex.Message)));
                }
            }
        });
    }

    private static async Task DeletePartAsync(string url)
    {
        try { using var r = await RetryAsync(() => new HttpRequestMessage(HttpMethod.Delete, url), CancellationToken.None); }
        catch { }
    }

    private void OnDone(string? text)
    {
        // Removing from _in first means chunks or parts that arrive afterwards find no transfer
        // and are ignored.
        if (Split(text) is not { id: var id, result: var hash } || !_in.TryRemove(id, out var f)) return;
        try
        {
            // Sender closed the transfer: verify size and hash, take it out of the bin, tell the sender it can delete its copy.
            bool intact;
            // Taking Gate waits for any write in progress, so the hash covers exactly what reached
            // disk.
            lock (f.Gate)
            {
                f.Stream.Dispose();
                // The size must match as well as the hash. The hex comparison ignores case.
                intact = f.Written == f.Size
                    && string.Equals(Convert.ToHexString(f.Sha.GetHashAndReset()), hash, StringComparison.OrdinalIgnoreCase);
                f.Sha.Dispose();
            }
            if (!intact) throw new IOException("Il file è arrivato danneggiato: riprova.");
            string final = _user.Run(() =>
            {
                string target = UniquePath(f.FinalFolder, f.Name);
                File.Move(f.TempPath, target);
                return target;
            });
            SafeSend(new ControlMessage(ControlKinds.FileResult, id + ":ok"));
            if (_isHost) Activity?.Invoke("Ricevuto dal tecnico: " + final);
            Finished?.Invoke(id, f.Name, final, null, true);
        }
        catch (Exception ex)
        {
            Abort(f, ex.Message);
            SafeSend(new ControlMessage(ControlKinds.FileResult, id + ":" + ex.Message));
        }
    }

    /// <summary>Abort a receipt: close, wipe the incomplete file and report it.</summary>
    private void Abort(Incoming f, string error)
    {
        try { f.Cancel.Cancel(); } catch { }
        // Taking Gate lets a write in progress finish before the stream closes.
        try { lock (f.Gate) { f.Stream.Dispose(); f.Sha.Dispose(); } } catch { }
        try { _user.Run(() => { File.Delete(f.TempPath); return 0; }); } catch { }
        Finished?.Invoke(f.Id, f.Name, null, error, true);
    }

    public static string CleanName(string name)
    {
        // Turning '/' into '\' makes GetFileName drop any folder part written with either
        // separator. For example, "../a/b.txt." becomes "b.txt".
        string n = Path.GetFileName((name ?? "").Replace('/', '\\'));
        foreach (char c in Path.GetInvalidFileNameChars()) n = n.Replace(c, '_');
        n = n.Trim().TrimEnd('.');
        // An empty name becomes "file", and ".bashrc" becomes "file.bashrc".
        if (n.Length == 0 || n.StartsWith('.')) n = "file" + n;
        return n.Length > 150 ? n[..150] : n;
    }

    private static string UniquePath(string folder, string name)
    {
        string target = Path.Combine(folder, name), stem = Path.GetFileNameWithoutExtension(name), ext = Path.GetExtension(name);
        // The suffix counts from 2. If "report.pdf" exists, the file goes to "report (2).pdf",
        // then "report (3).pdf".
        for (int i = 2; File.Exists(target) || Directory.Exists(target); i++)
            target = Path.Combine(folder, stem + " (" + i + ")" + ext);
        return target;
    }

    /// <summary>Ask the other side for the listing of a folder ("" = the main folders of its account and its drives).</summary>
    public Task RequestListingAsync(string path) => SafeSend(new ControlMessage(ControlKinds.FileList, path));

    /// <summary>Ask the host to send one of its own files back (the same sender path, so the offer reaches our
    /// save folder).</summary>
    public Task RequestFileAsync(string path)
    {
        // The host answers with an offer bearing this id, the only state the consent check keeps; past 50
        // pending asks the list starts over, so a flood of requests can never grow memory without bound.
        string id = Guid.NewGuid().ToString("N");
        // Past 50 pending requests, older ids are forgotten, and late offers for them are refused.
        if (_requested.Count > 50) _requested.Clear();
        _requested[id] = Path.GetFileName(path);
        return SafeSend(new ControlMessage(ControlKinds.FileGet,
            JsonSerializer.Serialize(new FileRequest(id, path))));
    }

    private async Task SendListingAsync(string path)
    {
        FileListing listing;
        try
        {
            var main = string.IsNullOrWhiteSpace(path) ? _user.MainFolders().ToList() : new List<(string, string)>();
            listing = _user.Run(() => BuildListing(path, main));
        }
        catch (Exception ex) { listing = new FileListing(path, ParentOf(path), "Cartella non leggibile: " + ex.Message, new()); }
        // Keep the answer inside one message frame whatever the folder holds.
        string json = JsonSerializer.Serialize(listing);
        // Each pass keeps three quarters of the items, for example 5000, then 3750, then 2812, and
        // stops at 10 items even if still too long.
        while (json.Length > 199_000 && listing.Items.Count > 10)
        {
            listing = listing with { Items = listing.Items.Take(listing.Items.Count * 3 / 4).ToList(),
                Error = "Cartella con troppi elementi: ne mostro solo una parte." };
            json = JsonSerializer.Serialize(listing);
        }
        await SafeSend(new ControlMessage(ControlKinds.FileList, json));
    }

    private static FileListing BuildListing(string path, List<(string name, string full)> main)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            List<FileEntry> roots = new();
            foreach (var (_, full) in main) roots.Add(new FileEntry(full, true, 0, default));
            foreach (var drive in DriveInfo.GetDrives())
                try { if (drive.IsReady) roots.Add(new FileEntry(drive.RootDirectory.FullName, true, drive.TotalSize - drive.TotalFreeSpace, default)); }
                catch { }
            return new FileListing("", null, null, roots);
        }
        var dir = new DirectoryInfo(path);
        var items = new List<FileEntry>();
        foreach (var e in dir.EnumerateFileSystemInfos().Take(5000))
            try
            {
                // Hidden+system entries stay out of the listing.
                if ((e.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == (FileAttributes.Hidden | FileAttributes.System)) continue;
                items.Add(e is FileInfo f ? new FileEntry(f.Name, false, f.Length, f.LastWriteTime)
                                          : new FileEntry(e.Name, true, 0, e.LastWriteTime));
            }
            catch { }
        items = items.OrderByDescending(x => x.D).ThenBy(x => x.N, StringComparer.CurrentCultureIgnoreCase).ToList();
        return new FileListing(dir.FullName, ParentOf(dir.FullName), null, items);
    }

    private static string? ParentOf(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        // "C:\Users\" gives "C:\". "C:" and "C:\" have no parent and give "", which asks for the
        // top-level listing.
        try { return Directory.GetParent(path.TrimEnd('\\') + (path.EndsWith(@":\") || path.EndsWith(':') ? "\\" : ""))?.FullName ?? ""; }
        catch { return ""; }
    }

    private async Task SafeSend(ControlMessage m) { try { await _send(m); } catch { } }

    public void CancelAll()
    {
        foreach (var o in _out.Values) o.Cancel.Cancel();
        foreach (var id in _in.Keys.ToList()) if (_in.TryRemove(id, out var f)) Abort(f, "Sessione terminata.");
    }

    public void Dispose() { CancelAll(); _stop.Cancel(); }

    private sealed class Outgoing
    {
        public Outgoing(string id, string name, Stream stream)
        {
            Id = id; Name = name; Stream = stream; Acked = -1; // nothing acknowledged yet (not 0: index 0 is a real piece)
            Signal = new SemaphoreSlim(0); Cancel = new CancellationTokenSource();
            Result = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        public string Id { get; }
        public string Name { get; }
        public Stream Stream { get; }
        public long Acked;               // highest piece the receiver confirmed (set from the receive loop)
        public readonly SemaphoreSlim Signal;
        public readonly CancellationTokenSource Cancel;
        public string? RemoteError;
        public readonly TaskCompletionSource<string?> Result;
    }

    private sealed class Incoming
    {
        public required string Id, Name, TempPath, FinalFolder;
        public required long Size;
        public required FileStream Stream;
        public long Next, Written;
        public byte[]? Key;                 // R2 transfers: AES key of the file, null for the chat fallback
        public int PartBytes;
        public Task<FileTicket?>? Ticket;   // asked when the offer lands
        /// <summary>
        /// For example, 20 MB with 8 MB parts gives (20 + 8 - 1) / 8 = 3 parts. It is 0 on the
        /// in-channel path.
        /// </summary>
        public long Parts => PartBytes == 0 ? 0 : (Size + PartBytes - 1) / PartBytes;
        public readonly IncrementalHash Sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        public readonly object Gate = new(); // disk writes strictly in index order (hash, progress, ack)
        public readonly object SeenGate = new();
        public readonly Dictionary<long, byte[]> Ready = new(); // parts decrypted but not yet written: index → bytes
        public readonly HashSet<long> Seen = new();
        /// <summary>
        /// At most three part downloads run at once per file.
        /// </summary>
        public readonly SemaphoreSlim Downloads = new(3);
        public readonly CancellationTokenSource Cancel = new();
    }
}
