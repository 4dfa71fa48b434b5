/*
 * Loads, migrates and saves a per-profile JSON settings file in the roaming application data
 * folder, keeping secrets as Base64 of DPAPI data bound to the current Windows account. Load reads
 * the file, sets FilePath and the in-memory Key, then moves any value found in plain form (device
 * key, technician code, support token) into its protected field and saves at once. Each setter
 * protects its value and calls Save straight away, so every change reaches the disk. Save depends
 * on FilePath, which only Load sets. CheckServerUrl validates the address that EffectiveServerUrl
 * resolves.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Torvizo.Desktop;

/// <summary>
/// The customer's settings: the server, this computer's unattended passwords,
/// the support request and the technician code.
/// </summary>
public class AppSettings
{
    /// <summary>Normally left empty, then the server installed with this program is found beside it.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ServerUrl { get; set; }

    [JsonIgnore]
    public string EffectiveServerUrl =>
        string.IsNullOrWhiteSpace(ServerUrl) ? InstalledServerUrl ?? "http://localhost:5050" : ServerUrl.Trim();

    private static string? InstalledServerUrl
    {
        get
        {
            try
            {
                var file = Path.Combine(AppContext.BaseDirectory, "server.txt");
                // Only the first line is read. A missing file, an empty or blank first line, or
                // any read error gives null.
                var value = File.Exists(file) ? File.ReadLines(file).FirstOrDefault()?.Trim() : null;
                return string.IsNullOrEmpty(value) ? null : value;
            }
            catch { return null; }
        }
    }

    /// <summary>
    /// A plain device key is read only so it can be moved into DeviceKeyProtected. Load sets it to
    /// null, so it is no longer written.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? DeviceKey { get; set; }
    public string? DeviceKeyProtected { get; set; } // DPAPI

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool AllowLanHttp { get; set; }

    public string? TechnicianCode { get; set; }
    public string? TechnicianCodeProtected { get; set; } // DPAPI
    public string? CustomerName { get; set; }
    public string? CustomerEmail { get; set; }
    public string? LastKnownId { get; set; }
    public long? PendingSupportId { get; set; }
    public string? PendingSupportTokenProtected { get; set; } // DPAPI
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SupportToken { get; set; } // only to migrate an older file

    public string? SupportTokenProtected { get; set; } // DPAPI
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SupportApiUrl { get; set; }
    /// <summary>
    /// Values are Base64 DPAPI blobs, never plain passwords.
    /// </summary>
    public Dictionary<string, string>? UnattendedPasswords { get; set; } // remote ID -> DPAPI

    /// <summary>The unattended password stored for a remote ID, if one was stored.</summary>
    public string? GetUnattendedPassword(string remoteId)
    {
        // A stored value that cannot be unprotected, for example one written by another Windows
        // account, also gives null.
        return UnattendedPasswords is not null
            && UnattendedPasswords.TryGetValue(remoteId, out var protectedPassword)
                ? Unprotect(protectedPassword)
                : null;
    }

    /// <summary>
    /// Store a password in its protected form; a null password removes the stored one.
    /// </summary>
    public void SetUnattendedPassword(string remoteId, string? password)
    {
        // Passing null for a remote ID that has no entry still creates the dictionary and saves
        // the file.
        UnattendedPasswords ??= [];
        if (password is null) { UnattendedPasswords.Remove(remoteId); }
        else { UnattendedPasswords[remoteId] = Protect(password); }
        Save();
    }

    public string? GetSupportToken() => Unprotect(SupportTokenProtected);
    public string? GetPendingSupportToken() => Unprotect(PendingSupportTokenProtected);

    public void SetPendingSupport(long? id, string? token)
    {
        PendingSupportId = id;
        PendingSupportTokenProtected = token is null ? null : Protect(token);
        Save();
    }

    public string? GetTechnicianCode() => Unprotect(TechnicianCodeProtected);

    public void SetTechnicianCode(string? code)
    {
        TechnicianCode = null;
        // Clearing the plain field here is what migrates an old plain code: Load calls this with
        // that code. A blank code removes the stored one.
        TechnicianCodeProtected = string.IsNullOrWhiteSpace(code) ? null : Protect(code.Trim());
        Save();
    }

    /// <summary>Protection bound to the Windows account that writes the file (DPAPI, CurrentUser scope).</summary>
    private static string Protect(string text) => Convert.ToBase64String(
        ProtectedData.Protect(Encoding.UTF8.GetBytes(text), null, DataProtectionScope.CurrentUser));

    private static string? Unprotect(string? protectedText)
    {
        // Empty input, malformed Base64 and data protected under another account all end as null,
        // so callers cannot tell a missing value from an unreadable one.
        if (string.IsNullOrEmpty(protectedText)) { return null; }
        try
        {
            return Encoding.UTF8.GetString(
                ProtectedData.Unprotect(Convert.FromBase64String(protectedText), null, DataProtectionScope.CurrentUser));
        }
        catch { return null; }
    }

    public static AppSettings Load(string profile)
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TorvizoHelper");
        // "default" maps to settings.json and any other profile to its own file, e.g. "cliente"
        // gives settings.cliente.json.
        var path = Path.Combine(folder, profile == "default" ? "settings.json" : $"settings.{profile}.json");
        AppSettings settings = File.Exists(path)
            ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path)) ?? new AppSettings()
            : new AppSettings();
        settings.FilePath = path;
        // The protected key wins. If it cannot be read, the plain key is used, and if neither
        // exists the key is empty and a new one is generated below.
        settings.Key = Unprotect(settings.DeviceKeyProtected) ?? settings.DeviceKey ?? "";
        // A 64-character hexadecimal key.
        if (settings.Key.Length == 0)
        {
            // 32 random bytes become 64 uppercase hex characters.
            settings.Key = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        }
        // Rewrites when a plain key is still present, or when the protected form does not decode
        // to the key in use (a new key, or one protected by another account). Afterwards the file
        // holds only the protected form.
        if (settings.DeviceKey is not null || Unprotect(settings.DeviceKeyProtected) != settings.Key)
        {
            settings.DeviceKeyProtected = Protect(settings.Key);
            settings.DeviceKey = null;
            settings.Save();
        }
        if (!string.IsNullOrWhiteSpace(settings.TechnicianCode))
        {
            settings.SetTechnicianCode(settings.TechnicianCode);
        }

        if (!string.IsNullOrWhiteSpace(settings.SupportToken))
        {
            settings.SupportTokenProtected = Protect(settings.SupportToken.Trim());
            settings.SupportToken = null;
            settings.Save();
        }
        return settings;
    }

    /// <summary>
    /// The server the settings point at must be reached over https, or over loopback when it
    /// runs on this same computer.
    /// </summary>
    public string? CheckServerUrl() => CheckServerUrl(EffectiveServerUrl, AllowLanHttp);

    /// <summary>
    /// Returns null when the address is acceptable, otherwise an Italian message ready to show to
    /// the user.
    /// </summary>
    public static string? CheckServerUrl(string url, bool allowLanHttp = false)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || uri.Scheme is not ("https" or "http"))
        {
            return "Indirizzo del server non valido nelle impostazioni.";
        }
        if (uri.Scheme == "https" || uri.IsLoopback)
        {
            return null;
        }
        // A private-network address over plain http is accepted only when the
        // configuration asks for it explicitly.
        if (allowLanHttp && IPAddress.TryParse(uri.Host, out var ip))
        {
            var bytes = ip.GetAddressBytes();
            if (bytes.Length == 4
                && (bytes[0] == 10
                    || (bytes[0] == 192 && bytes[1] == 168)
                    || (bytes[0] == 172 && bytes[1] is >= 16 and <= 31)))
            {
                return null;
            }
        }
        return "Il server deve usare un collegamento cifrato (https).";
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    [JsonIgnore]
    public string Key { get; private set; } = "";

    [JsonIgnore]
    public string FilePath { get; private set; } = "";
}
