using Torvizo.Shared;

namespace Torvizo.Desktop;

/// <summary>
/// Appunti condivisi durante una sessione, su entrambi i lati: il testo copiato qui va all'altro
/// lato, quello che arriva dall'altro lato finisce negli appunti di qui senza tornare indietro.
/// Solo testo, fino a ControlKinds.MaxClipboardLength caratteri. Va creato sul thread
/// dell'interfaccia: gli appunti si guardano con un timer di Windows Forms.
/// </summary>
public sealed class ClipboardSync : IDisposable
{
    private readonly Func<string, Task> _send;
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 500 };
    // The last text seen or set here. What was copied before the session is not sent, and what
    // came from the other side is not echoed back.
    private string? _last;

    public ClipboardSync(Func<string, Task> send)
    {
        _send = send;
        _last = Read();
        _timer.Tick += async (_, _) => await CheckAsync();
        _timer.Start();
    }

    private async Task CheckAsync()
    {
        var text = Read();
        if (text is null || text == _last) return;
        _last = text;
        if (text.Length > ControlKinds.MaxClipboardLength) return;
        try { await _send(text); } catch { /* sessione finita o server non raggiungibile */ }
    }

    public void SetFromRemote(string? text)
    {
        if (string.IsNullOrEmpty(text) || text.Length > ControlKinds.MaxClipboardLength) return;
        _last = text;
        try { Clipboard.SetDataObject(text, true); } catch (Exception) { /* appunti occupati da un altro programma */ }
    }

    private static string? Read()
    {
        try { return Clipboard.ContainsText() ? Clipboard.GetText() : null; }
        // Windows: ExternalException se un altro programma tiene gli appunti; Mono: anche
        // SerializationException o ExecutionEngineException con il testo di un altro programma X.
        catch (Exception) { return null; }
    }

    public void Dispose() => _timer.Dispose();
}
