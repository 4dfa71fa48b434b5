using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Torvizo.Desktop;

/// <summary>
/// Una conversazione con Claude Code (lo strumento a riga di comando) nel suo modo a righe JSON:
/// le domande vanno sullo standard input, risposte, fine del turno e limiti tornano come eventi,
/// dal thread che legge.
/// </summary>
internal sealed class ClaudeSession : IDisposable
{
    private Process? _process;

    /// <summary>Il prompt di sistema della conversazione.</summary>
    public string Prompt { get; set; } = "";

    /// <summary>Tipo ("claude", "errore") e testo.</summary>
    public event Action<string, string>? Message;
    public event Action? TurnFinished;
    /// <summary>Testo per ClaudeLimitsBar e livello: 0 normale, 1 vicino, 2 esaurito.</summary>
    public event Action<string, int>? Limits;
    public event Action<string>? Ended;

    public void Start()
    {
        var path = ClaudeCli.Find() ?? throw new InvalidOperationException(
            "Claude Code non è installato su questo PC (non trovo claude.exe).");
        _process = Process.Start(new ProcessStartInfo(path,
            "-p --input-format stream-json --output-format stream-json --verbose --system-prompt \"" +
            Prompt.Replace("\"", "\\\"") + "\"")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        })!;
        var process = _process;
        var errors = new StringBuilder();
        process.ErrorDataReceived += (_, e) => { lock (errors) errors.AppendLine(e.Data); };
        process.BeginErrorReadLine();
        new Thread(() =>
        {
            try
            {
                while (process.StandardOutput.ReadLine() is { } line)
                    Read(line);
                process.WaitForExit();
                string detail;
                lock (errors) detail = errors.ToString().Trim();
                Ended?.Invoke($"Claude si è fermato (codice {process.ExitCode})" + (detail.Length > 0 ? ": " + detail : "."));
            }
            // Dispose chiude il processo mentre si legge: la conversazione è finita.
            catch (Exception) when (_process is null) { }
        }) { IsBackground = true, Name = "Claude" }.Start();
    }

    /// <summary>Manda un messaggio del tecnico; la risposta arriva con Message e TurnFinished.</summary>
    public void Send(string text)
    {
        var message = new JsonObject
        {
            ["type"] = "user",
            ["message"] = new JsonObject { ["role"] = "user", ["content"] = text },
        };
        if (_process is not { HasExited: false } process)
        {
            Message?.Invoke("errore", "Claude non è attivo.");
            return;
        }
        try
        {
            // Il JSON esce in ASCII (il resto come \u...), quindi la codifica dello standard input non conta.
            process.StandardInput.WriteLine(message.ToJsonString());
            process.StandardInput.Flush();
        }
        catch (IOException ex)
        {
            Message?.Invoke("errore", "Claude non risponde: " + ex.Message);
        }
    }

    private void Read(string line)
    {
        JsonNode? node;
        try { node = JsonNode.Parse(line); }
        catch (JsonException) { return; }
        switch (node?["type"].AsString())
        {
            case "assistant":
                // Solo i blocchi di testo; l'uso degli strumenti non si mostra.
                foreach (var block in node["message"]?["content"] as JsonArray ?? [])
                    if (block?["type"].AsString() == "text" && block["text"].AsString() is { Length: > 0 } answer)
                        Message?.Invoke("claude", answer);
                break;
            case "result":
                if (node["is_error"].AsBool() == true)
                    Message?.Invoke("errore", node["result"].AsString() ?? node["subtype"].AsString() ?? "errore sconosciuto");
                TurnFinished?.Invoke();
                break;
            case "rate_limit_event":
                var info = node["rate_limit_info"];
                var level = info?["status"].AsString() switch { "rejected" => 2, "allowed_warning" => 1, _ => 0 };
                var notes = new List<string>();
                if (info?["rateLimitType"].AsString() is { } window)
                    notes.Add(window switch
                    {
                        "five_hour" => "limite delle 5 ore",
                        "seven_day" or "seven_day_opus" or "seven_day_sonnet" => "limite della settimana",
                        _ => window,
                    });
                if (info?["resetsAt"].AsInt() is { } at)
                    notes.Add($"si azzera {DateTimeOffset.FromUnixTimeSeconds(at).ToLocalTime():dd/MM HH:mm}");
                var text = "Limiti Claude: " + (level switch { 2 => "esauriti", 1 => "quasi al limite", _ => "ok" })
                    + (notes.Count > 0 ? " (" + string.Join(", ", notes) + ")" : "");
                Limits?.Invoke(text, level);
                break;
        }
    }

    public void Dispose()
    {
        var process = _process;
        _process = null;
        if (process is null)
            return;
        try
        {
            if (!process.HasExited)
                process.Kill();
        }
        catch (InvalidOperationException) { }
        process.Dispose();
    }
}
