/*
 * Decides whether a short command line, possibly a pipeline, may run as read-only. IsReadOnly
 * screens the whole text for length, characters, double dashes and unbalanced quotes, then splits
 * it on '|' and hands each segment's space-separated words to SegmentAllowed. A segment passes in
 * one of two ways. It can be an allow-listed cmdlet whose parameters and values are checked
 * against the static sets and value rules. Or it can be an allow-listed program whose
 * quote-trimmed, lowercased arguments satisfy that program's predicate.
 */
namespace Torvizo.Shared;

/// <summary>
/// Allow-list dei comandi di SOLA LETTURA eseguibili dall'agent. Copre sia i cmdlet
/// sia alcuni programmi di diagnostica, con gli argomenti ammessi per ciascuno.
/// </summary>
public static class ReadOnlyCommands
{
    /// <summary>
    /// Rejected anywhere in the text, quoted or not, because IsReadOnly scans the raw string before
    /// any splitting.
    /// </summary>
    private const string Forbidden = "$;&`(){}[]<>@%";

    public static bool IsReadOnly(string script)
    {
        // An empty or whitespace-only script fails, and so does one longer than 400 characters;
        // null is caught here before any member access.
        if (string.IsNullOrWhiteSpace(script) || script.Length > 400) return false;
        // Only printable ASCII from 32 to 126 passes, so a tab or newline can never separate words
        // or statements unseen by the space-based split below.
        if (script.Any(c => c < 32 || c > 126 || Forbidden.Contains(c))) return false;
        if (script.Contains("--", StringComparison.Ordinal)) return false;
        // Only the parity of each quote kind is checked. Quotes do not group words, since
        // splitting is on spaces alone, so 'a b' becomes the two words 'a and b' whose quotes are
        // trimmed later.
        if (script.Count(c => c == '"') % 2 != 0 || script.Count(c => c == '\'') % 2 != 0) return false;
        // Ogni pezzo della pipeline deve essere ammesso.
        foreach (string raw in script.Split('|'))
        {
            string[] words = raw.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Repeated spaces are tolerated by RemoveEmptyEntries. An empty segment, as from a
            // trailing or doubled '|', yields no words and fails the whole script.
            if (words.Length == 0 || !SegmentAllowed(words)) return false;
        }
        return true;
    }

    /// <summary>
    /// Accepted as the first word of a segment, compared case-insensitively; the last group are the
    /// filtering and formatting cmdlets that follow a getter in a pipeline.
    /// </summary>
    private static readonly HashSet<string> Cmdlets = new(StringComparer.OrdinalIgnoreCase)
    {
        "Get-Service", "Get-Process", "Get-WinEvent", "Get-CimInstance", "Get-NetAdapter",
        "Get-NetIPConfiguration", "Get-NetIPAddress", "Get-DnsClientServerAddress", "Get-NetConnectionProfile",
        "Get-NetFirewallProfile", "Get-Printer", "Get-PrintJob", "Get-PrinterDriver", "Get-PrinterPort",
        "Get-Volume", "Get-Disk", "Get-PhysicalDisk", "Get-Partition", "Get-HotFix", "Get-ComputerInfo",
        "Get-MpComputerStatus", "Get-ScheduledTask", "Get-ScheduledTaskInfo", "Get-PnpDevice", "Get-Date",
        "Get-TimeZone", "Get-LocalUser", "Get-Counter",
        "Select-Object", "Where-Object", "Sort-Object", "Format-List", "Format-Table", "Measure-Object",
        "Group-Object", "Out-String", "ConvertTo-Json"
    };

    /// <summary>
    /// After a cmdlet, every word starting with a dash must be in this set. Unlisted parameters,
    /// abbreviated names and negative numbers such as -5 therefore fail.
    /// </summary>
    private static readonly HashSet<string> Parameters = new(StringComparer.OrdinalIgnoreCase)
    {
        "-Name", "-DisplayName", "-Id", "-LogName", "-ProviderName", "-MaxEvents", "-FilterXPath", "-Oldest",
        "-ClassName", "-Filter", "-Property", "-ExpandProperty", "-First", "-Last", "-Skip", "-Unique", "-Descending",
        "-AutoSize", "-Wrap", "-Width", "-Depth", "-Sum", "-Average", "-Maximum", "-Minimum", "-Count", "-NoElement",
        "-TaskName", "-TaskPath", "-Counter", "-SampleInterval", "-MaxSamples", "-Detailed", "-All", "-Class",
        "-PresentOnly", "-Status", "-InterfaceAlias", "-InterfaceIndex", "-AddressFamily", "-DriveLetter", "-Number",
        "-PrinterName", "-IncludeUserName", "-Physical",
        "-eq", "-ne", "-gt", "-ge", "-lt", "-le", "-like", "-notlike", "-match", "-notmatch",
        "-contains", "-notcontains", "-in", "-notin", "-ceq", "-cne", "-clike", "-cmatch", "-Value"
    };

    /// <summary>Parameters that take no value: the word after them is positional.</summary>
    private static readonly HashSet<string> Switches = new(StringComparer.OrdinalIgnoreCase)
    {
        "-Oldest", "-Unique", "-Descending", "-AutoSize", "-Wrap", "-Sum", "-Average", "-Maximum", "-Minimum",
        "-NoElement", "-Detailed", "-All", "-PresentOnly", "-IncludeUserName", "-Physical"
    };

    /// <summary>
    /// Each predicate receives the program's arguments already quote-trimmed and lowercased. All is
    /// true on an empty array, so ipconfig, getmac or netstat with no arguments also pass, while
    /// schtasks needs /query first.
    /// </summary>
    private static readonly Dictionary<string, Func<string[], bool>> Programs = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ipconfig"] = a => a.All(x => x == "/all"),
        ["systeminfo"] = a => a.Length == 0,
        ["hostname"] = a => a.Length == 0,
        ["whoami"] = a => a.All(x => x is "/all" or "/priv" or "/groups"),
        ["driverquery"] = a => a.All(x => x is "/v" or "/si" or "/fo" or "list" or "table" or "csv"),
        ["getmac"] = a => a.All(x => x == "/v"),
        ["netstat"] = a => a.All(x => x is "-a" or "-n" or "-o" or "-r" or "-s" or "-e" or "-b" or "-an" or "-ano" or "-abno"),
        ["schtasks"] = a => a.Length > 0 && a[0] == "/query" && a.Skip(1).All(x => x is "/fo" or "list" or "table" or "csv" or "/v"),
        ["w32tm"] = a => a.Length == 2 && a[0] == "/query" && a[1] is "/status" or "/source" or "/configuration" or "/peers",
        ["manage-bde"] = a => a.Length >= 1 && a[0] == "-status" && a.Skip(1).All(x => x.Length == 2 && char.IsAsciiLetter(x[0]) && x[1] == ':'),
        ["arp"] = a => a.Length == 1 && a[0] is "-a" or "/a",
        ["powercfg"] = a => a.Length == 1 && a[0] is "/a" or "/requests" or "/lastwake" or "/list" or "/getactivescheme"
    };

    /// <summary>
    /// Accepted for -LogName and for positional Get-WinEvent values; a comma-separated list passes
    /// only if every name in it is here.
    /// </summary>
    private static readonly HashSet<string> EventLogs = new(StringComparer.OrdinalIgnoreCase)
    {
        "System", "Application", "Setup",
        "Microsoft-Windows-PrintService/Operational", "Microsoft-Windows-PrintService/Admin",
        "Microsoft-Windows-WindowsUpdateClient/Operational",
        "Microsoft-Windows-Diagnostics-Performance/Operational",
        "Microsoft-Windows-Kernel-Power/Thermal-Operational",
        "Microsoft-Windows-Windows Defender/Operational",
        "Microsoft-Windows-WLAN-AutoConfig/Operational",
        "Microsoft-Windows-NetworkProfile/Operational",
        "Microsoft-Windows-DeviceSetupManager/Admin",
        "Microsoft-Windows-Kernel-PnP/Configuration"
    };

    /// <summary>
    /// Accepted for -ClassName and for positional Get-CimInstance values, and as one of the two
    /// options for -Class.
    /// </summary>
    private static readonly HashSet<string> CimClasses = new(StringComparer.OrdinalIgnoreCase)
    {
        "Win32_OperatingSystem", "Win32_ComputerSystem", "Win32_ComputerSystemProduct", "Win32_BIOS",
        "Win32_BaseBoard", "Win32_Processor", "Win32_PhysicalMemory", "Win32_LogicalDisk", "Win32_DiskDrive",
        "Win32_DiskPartition", "Win32_Volume", "Win32_NetworkAdapter", "Win32_NetworkAdapterConfiguration",
        "Win32_Service", "Win32_PnPEntity", "Win32_PnPSignedDriver", "Win32_Printer", "Win32_PrinterDriver",
        "Win32_QuickFixEngineering", "Win32_StartupCommand", "Win32_UserProfile", "Win32_VideoController",
        "Win32_SoundDevice", "Win32_Battery", "Win32_TimeZone", "Win32_ReliabilityRecords", "Win32_ShadowCopy",
        "Win32_PageFileUsage", "Win32_TemperatureProbe", "Win32_Fan"
    };

    /// <summary>
    /// Any backslash, slash or colon counts as a path, which keeps drive, UNC and
    /// provider-qualified paths out of values that have no rule of their own.
    /// </summary>
    private static bool LooksLikePath(string value) =>
        value.Contains('\\') || value.Contains('/') || value.Contains(':');

    // Regole per il valore dei parametri che ne hanno una propria.
    private static readonly Dictionary<string, Func<string, bool>> ValueRules = new(StringComparer.OrdinalIgnoreCase)
    {
        ["-LogName"] = v => v.Split(',').All(EventLogs.Contains),
        ["-ClassName"] = CimClasses.Contains,
        ["-Class"] = v => CimClasses.Contains(v) || (!v.Contains('_') && !LooksLikePath(v)),
        ["-MaxEvents"] = v => SmallNumber(v, 500),
        ["-First"] = v => SmallNumber(v, 500),
        ["-Last"] = v => SmallNumber(v, 500),
        ["-Skip"] = v => SmallNumber(v, 10_000),
        ["-Depth"] = v => SmallNumber(v, 4),
        ["-MaxSamples"] = v => SmallNumber(v, 30),
        ["-SampleInterval"] = v => SmallNumber(v, 5),
        ["-Width"] = v => SmallNumber(v, 500)
    };

    /// <summary>
    /// Only integers from 0 to max inclusive pass; for -Depth, 4 passes while 5 or a non-numeric
    /// word fails.
    /// </summary>
    private static bool SmallNumber(string v, int max) =>
        int.TryParse(v, out int n) && n >= 0 && n <= max;

    // Verifica un singolo pezzo della pipeline: comando, parametri e valori.
    private static bool SegmentAllowed(string[] words)
    {
        string first = words[0];
        string[] args = words.Skip(1).ToArray();
        if (Cmdlets.Contains(first))
        {
            // Set once Get-CimInstance receives a class, either positionally or through
            // -ClassName; without it the segment fails at the end.
            bool hasClass = false;
            // The last value-taking parameter whose value has not yet been seen.
            string? pending = null;
            foreach (string raw in args)
            {
                // Every dash word counts as a parameter, which is why comparison operators sit in
                // Parameters. A switch leaves nothing pending, so the word after it is positional.
                if (raw.StartsWith('-'))
                {
                    if (!Parameters.Contains(raw)) return false;
                    pending = Switches.Contains(raw) ? null : raw;
                    continue;
                }
                // Outer quotes are trimmed before any check, so 'System' and System are judged
                // alike.
                string value = raw.Trim('"', '\'');
                bool ok;
                // Example: Get-WinEvent -LogName System,Setup -MaxEvents 50. The -LogName rule
                // splits on commas and finds both logs, and 50 passes SmallNumber with max 500. A
                // parameter without a rule, such as -Name, falls through to the path check.
                if (pending is not null && ValueRules.TryGetValue(pending, out var rule)) ok = rule(value);
                else if (pending is null && first.Equals("Get-WinEvent", StringComparison.OrdinalIgnoreCase))
                    ok = value.Split(',').All(EventLogs.Contains);
                else if (pending is null && first.Equals("Get-CimInstance", StringComparison.OrdinalIgnoreCase))
                    ok = CimClasses.Contains(value);
                else ok = !LooksLikePath(value); // senza nome dichiarato, mai percorso
                if (!ok) return false;
                if (first.Equals("Get-CimInstance", StringComparison.OrdinalIgnoreCase) &&
                    (pending is null || pending.Equals("-ClassName", StringComparison.OrdinalIgnoreCase))) hasClass = true;
                // Each value consumes its parameter, so a second word after one parameter is
                // judged as positional.
                pending = null;
            }
            // Other cmdlets need no particular argument, so a bare Get-Service passes.
            return !first.Equals("Get-CimInstance", StringComparison.OrdinalIgnoreCase) || hasClass;
        }
        if (Programs.TryGetValue(first, out var program))
            return program(args.Select(a => a.Trim('"', '\'').ToLowerInvariant()).ToArray());
        // A first word that is neither an allowed cmdlet nor a listed program rejects the segment
        // and so the whole script.
        return false;
    }
}
