// Valori di protocollo in chiaro nell'assembly Shared.

namespace Torvizo.Shared;

/// <summary>
/// URL path of the remote hub. Every peer must use this same string, so changing it affects all of
/// them at once.
/// </summary>
public static class HubPaths
{
    public const string Remote = "/hub";
}

/// <summary>
/// Hub method names, sent as plain strings. Each value is spelled exactly like its constant's name,
/// but only the string crosses the wire. Renaming an identifier is harmless. Changing a value
/// breaks any peer that still uses the old text.
/// </summary>
public static class HubMethods
{
    public const string Register               = "Register";
    public const string RequestConnection      = "RequestConnection";
    public const string RespondToRequest       = "RespondToRequest";
    public const string SendFrame              = "SendFrame";
    public const string SendInput              = "SendInput";
    public const string SendControl            = "SendControl";
    public const string AckFrame               = "AckFrame";
    public const string EndSession             = "EndSession";
    public const string RequestSupport         = "RequestSupport";
    public const string CancelSupport          = "CancelSupport";
    public const string GetSupportRequests     = "GetSupportRequests";
    public const string SendAuth               = "SendAuth";
    public const string GetFileTicket          = "GetFileTicket";
    public const string GetHealthTicket        = "GetHealthTicket";
    public const string GetTechnicianHealthTicket = "GetTechnicianHealthTicket";
    public const string GetOnlineDevices       = "GetOnlineDevices";
    public const string NotifyHealthChanged    = "NotifyHealthChanged";
    public const string WatchLive              = "WatchLive";
    public const string SendLive               = "SendLive";
    public const string NotifyCommands         = "NotifyCommands";
    public const string RequestServerUpdate    = "RequestServerUpdate";
    public const string RequestUpdateNow       = "RequestUpdateNow";
    public const string IncomingRequest        = "IncomingRequest";
    public const string SessionAccepted        = "SessionAccepted";
    public const string SessionRejected        = "SessionRejected";
    public const string SessionEnded           = "SessionEnded";
    public const string ReceiveFrame           = "ReceiveFrame";
    public const string ReceiveFrameAck        = "ReceiveFrameAck";
    public const string ReceiveInput           = "ReceiveInput";
    public const string ReceiveControl         = "ReceiveControl";
    public const string SupportRequestsChanged = "SupportRequestsChanged";
    public const string ReceiveAuth            = "ReceiveAuth";
    public const string HealthConfigChanged    = "HealthConfigChanged";
    public const string LiveRequested          = "LiveRequested";
    public const string ReceiveLive            = "ReceiveLive";
    public const string CommandsPending        = "CommandsPending";
    public const string UpdateNow              = "UpdateNow";
}

/// <summary>
/// No member has an explicit value, so they are numbered from zero in declaration order: MouseMove
/// is 0 and Text is 6. Inserting or reordering a member shifts the number of every member after it.
/// </summary>
public enum InputKind { MouseMove, MouseDown, MouseUp, MouseWheel, KeyDown, KeyUp, Text }
/// <summary>
/// The same rule applies here: Left is 0, Right is 1 and Middle is 2.
/// </summary>
public enum MouseButton { Left, Right, Middle }
