namespace Torvizo.Shared;

public record AnalysisRequest(List<string> Cartelle, bool Rete, bool Pc)
{
    public const int MaxFolders = 20;
    public const int MaxPathLength = 260;

    public static readonly string[] UserFolders = ["%DESKTOP%", "%DOCUMENTI%", "%IMMAGINI%", "%DOWNLOAD%"];

    /// <summary>Shape check only. Existence is the service's job, on its own machine.</summary>
    public string? Validate()
    {
        // Null is reported as too many folders, and checking it first keeps Any below from
        // throwing.
        if (Cartelle is null || Cartelle.Count > MaxFolders) return "troppe cartelle";
        if (Cartelle.Any(c => string.IsNullOrWhiteSpace(c) || c.Length > MaxPathLength
            || c.Any(char.IsControl) || c.Contains('"'))) return "cartella non valida";
        // No folders is fine when the network or PC check is on.
        if (!Rete && !Pc && Cartelle.Count == 0) return "niente da analizzare";
        return null;
    }

    /// <summary>The flat form an agent CommandRequest carries.</summary>
    public Dictionary<string, string> ToArgs() => new()
    {
        ["cartelle"] = string.Join('|', Cartelle),
        ["rete"] = Rete ? "1" : "0",
        ["pc"] = Pc ? "1" : "0",
    };

    /// <summary>
    /// Missing keys give no folders and false flags; only "1" is true. "C:\a||D:\b" yields two
    /// folders.
    /// </summary>
    public static AnalysisRequest FromArgs(IReadOnlyDictionary<string, string> args) => new(
        (args.TryGetValue("cartelle", out var c) ? c : "").Split('|', StringSplitOptions.RemoveEmptyEntries).ToList(),
        args.TryGetValue("rete", out var r) && r == "1",
        args.TryGetValue("pc", out var p) && p == "1");
}
