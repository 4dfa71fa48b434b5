/*
 * Immutable record types carrying device registration, support request details, connection
 * outcomes and remote input events; records give value equality and positional construction.
 */
namespace Torvizo.Shared;

public record RegisterRequest(string DeviceKey, string TechnicianCode, string ComputerName);
public record RegisterResult(string Id, string TechnicianName, bool TechnicianCodeRejected, bool OnlyTechniciansCanConnect);
public record SupportRequestInfo(string DeviceId, string CustomerName, string ComputerName, string Message, DateTimeOffset CreatedAt, bool Busy, string? Ip = null);
public record ConnectResult(bool Ok, string? SessionId, string? Error);

/// <summary>
/// Every field but Kind has a default: zero coordinates, the left button, zero wheel delta and key
/// code, so events can omit fields they don't use.
/// </summary>
public record InputEvent(
    InputKind Kind,
    double X = 0, double Y = 0,
    MouseButton Button = MouseButton.Left,
    int WheelDelta = 0,
    int KeyCode = 0);
