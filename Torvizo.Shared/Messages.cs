/*
 * Holds the shared message shapes as positional records, plus the Limits constants and a text
 * cleaner; the records only carry data, while CleanText strips control characters, trims and
 * truncates free text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Torvizo.Shared;

public record AuthMessage(string Kind, string? Salt = null, int Iterations = 0, string? Nonce = null, string? Proof = null);

public static class Limits
{
    public const int ConsentTimeoutSeconds = 30;
    public const int RequestsPerMinute = 6;
    public const int RegistrationsPerMinutePerIp = 30;
    public const int SensitivePerMinutePerIp = 10;
    public const int MaxNameLength = 80;
    public const int MaxMessageLength = 300;
    public const int SupportRequestHours = 4;

    /// <summary>
    /// Returns null for null, blank or control-only input; control characters are removed rather
    /// than replaced, so "ab\ncd " with maxLength 3 becomes "abcd" after filtering and trimming,
    /// then "abc".
    /// </summary>
    public static string? CleanText(string? text, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var value = new string(text.Where(c => !char.IsControl(c)).ToArray()).Trim();
        if (value.Length == 0) return null;
        return value.Length > maxLength ? value[..maxLength] : value;
    }
}

public record FileOffer(string Id, string Name, long Size, string? Via = null, string? Key = null, int PartBytes = 0);

public record FileTicket(string Url, string Prefix, long Expires, string Signature);

public record FileRequest(string Id, string Path);

public record FileEntry(string N, bool D, long S, DateTime M);

public record FileListing(string Path, string? Parent, string? Error, List<FileEntry> Items);

public record ControlMessage(string Kind, string? Text = null, int Number = 0);
