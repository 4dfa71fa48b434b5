using System.Diagnostics;
using System.Text;

namespace Torvizo.Desktop;

/// <summary>La ricerca nel catalogo di winget da questo PC: nome, ID e versione dei pacchetti trovati.</summary>
internal static class WingetSearch
{
    /// <summary>Se winget non c'è, l'eccezione arriva a chi chiama.</summary>
    public static async Task<List<(string Name, string Id, string Version)>> SearchAsync(string term)
    {
        using var process = Process.Start(new ProcessStartInfo("winget",
            $"search \"{term.Replace("\"", "")}\" --accept-source-agreements --disable-interactivity")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
            StandardOutputEncoding = Encoding.UTF8,
        })!;
        var output = await process.StandardOutput.ReadToEndAsync();
        process.WaitForExit();
        return Read(output);
    }

    /// <summary>
    /// La tabella di winget: una riga di intestazione (in lingua di Windows) sopra una di trattini;
    /// le colonne cominciano dove cominciano le parole dell'intestazione. Le prime tre sono nome,
    /// ID e versione.
    /// </summary>
    internal static List<(string Name, string Id, string Version)> Read(string output)
    {
        // Before the table winget draws a progress spinner, rewritten in place with \r.
        var lines = output.Replace("\r\n", "\n").Split('\n').Select(l => l[(l.LastIndexOf('\r') + 1)..]).ToList();
        var dashes = lines.FindIndex(l => l.Length > 10 && l.Trim().All(c => c == '-'));
        var results = new List<(string, string, string)>();
        if (dashes < 1)
            return results;
        var header = lines[dashes - 1];
        var starts = Enumerable.Range(0, header.Length).Where(i => header[i] != ' ' && (i == 0 || header[i - 1] == ' ')).ToList();
        if (starts.Count < 3)
            return results;
        string Column(string line, int n)
        {
            var from = Math.Min(starts[n], line.Length);
            var to = n + 1 < starts.Count ? Math.Min(starts[n + 1], line.Length) : line.Length;
            return line[from..to].Trim();
        }
        foreach (var line in lines.Skip(dashes + 1).Where(l => l.Trim().Length > 0))
            results.Add((Column(line, 0), Column(line, 1), Column(line, 2)));
        return results;
    }
}
