namespace Torvizo.Shared;

/// <summary>
/// Limits and ticket helpers for the health channel.
/// </summary>
public static class HealthLimits
{
    public const int ReportMinutes = 15;
    public const int SampleSeconds = 10;
    public const int LiveIntervalMs = 2000;
    /// <summary>
    /// The 30 s lease spans 15 live samples at 2000 ms each.
    /// </summary>
    public const int LiveLeaseSeconds = 30;
    /// <summary>
    /// 512 * 1024 = 524,288 bytes.
    /// </summary>
    public const int MaxReportBytes = 512 * 1024;

    public const int DeviceTicketDays = 30;
    public const int TechnicianTicketHours = 2;
    public const string TechnicianScope = "tecnico";

    public const int MaxOnlineQuery = 500;
    public const float CpuYellow = 70f;
    public const float CpuRed = 85f;

    /// <summary>The exact string a ticket signs.</summary>
    public static string TicketMessage(string scope, long expires) => $"salute\n{scope}\n{expires}";

    /// <summary>
    /// Device "123456789" gets scope "pc/123456789", distinct from TechnicianScope.
    /// </summary>
    public static string DeviceScope(string deviceId) => "pc/" + deviceId;

    /// <summary>A device id is exactly nine ASCII digits.</summary>
    public static bool ValidDeviceId(string? id) => id is { Length: 9 } && id.All(char.IsAsciiDigit);
}

/// <summary>
/// Scope and Expires are what TicketMessage signs; Url is not part of the signed text.
/// </summary>
public record HealthTicket(string Url, string Scope, long Expires, string Signature);

/// <summary>One named sensor reading.</summary>
public record NamedValue(string Name, float Value);

/// <summary>One sensor sample.</summary>
public record LiveSensors(DateTimeOffset At, float? CpuTemp, float? CpuLoad, float? RamPct,
    float? GpuTemp, double NetInKbps, double NetOutKbps,
    List<NamedValue> Temps, List<NamedValue> Fans);
