using System.IO;

namespace Torvizo.Desktop;

/// <summary>
/// Where the Claude Code command-line tool is installed on this computer, if it is: the
/// per-user install under %USERPROFILE%\.local\bin, the npm global install, or a folder on PATH.
/// </summary>
internal static class ClaudeCli
{
    public static string? Find()
    {
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        // The two fixed install locations are checked before PATH, so they win over any copy found
        // there.
        string[] candidates =
        [
            Path.Combine(home, ".local", "bin", "claude.exe"),
            Path.Combine(roaming, "npm", "node_modules", "@anthropic-ai", "claude-code", "bin", "claude.exe"),
        ];
        foreach (var path in candidates)
        {
            if (File.Exists(path)) { return path; }
        }
        // PATH is split on semicolons, and only claude.exe is looked for in each folder.
        foreach (var directory in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                var path = Path.Combine(directory.Trim(), "claude.exe");
                if (File.Exists(path)) { return path; }
            }
            catch { /* a strange PATH entry is not a reason to stop looking */ }
        }
        return null;
    }
}
