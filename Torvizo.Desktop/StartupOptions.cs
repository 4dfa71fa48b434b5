/*
 * Turns helper command-line arguments into an immutable options record and round-trips it through
 * JSON. Parse reads the flags and cleans the profile name, ToJson serializes the record, and
 * FromJson returns null when the text cannot be parsed.
 */
using System.Linq;
using System.Text.Json;
namespace Torvizo.Desktop;

/// <summary>Args passati al nuovo helper: profile, richiedi-assistenza, nome (prefill), messaggio, chiudi-a-fine-sessione.</summary>
public sealed record StartupOptions(string Profile = "", bool RequestSupport = false, string CustomerName = null, string Message = null, bool CloseWhenDone = false)
{
    public static StartupOptions Parse(string[] args)
    {
        string profile = null, nome = null, messaggio = null;
        bool richiedi = false, chiudi = false;
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                // Unknown arguments match no case and are skipped.
                case "--richiedi-assistenza": richiedi = true; continue;
                case "--chiudi-a-fine-sessione": chiudi = true; continue;
                case "--profile" or "--nome" or "--messaggio":
                    // A value flag given as the last argument has no value and is ignored.
                    if (i + 1 < args.Length)
                    {
                        // ++i consumes the value so the loop will not treat it as a flag, and
                        // args[i - 1] is then the flag itself; a repeated flag keeps its first
                        // value.
                        string val = args[++i];
                        if (args[i - 1] == "--profile") { if (profile is null) profile = val; }
                        else if (args[i - 1] == "--nome") { if (nome is null) nome = val; }
                        else { if (messaggio is null) messaggio = val; }
                    }
                    continue;
            }
        }
        return new StartupOptions(SafeProfile(profile), richiedi, nome, messaggio, chiudi);
    }
    private static string SafeProfile(string profile)
    {
        // Keeps only letters and digits, at most 32 of them, so "ab-c 1" becomes "abc1".
        string clean = new((profile ?? "")
            .Where(char.IsLetterOrDigit).Take(32).ToArray());
        return clean.Length > 0 ? clean : AppEdition.DefaultProfile;
    }

    public string ToJson() => JsonSerializer.Serialize(this);

    public static StartupOptions FromJson(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<StartupOptions>(json);
        }
        catch
        {
            // Any deserialization failure becomes null, so callers must check the result.
            return null;
        }
    }
}
