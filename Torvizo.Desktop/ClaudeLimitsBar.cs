using System.Drawing;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;

namespace Torvizo.Desktop;

/// <summary>Typed reads of JSON nodes: null when the node is missing or holds another type.</summary>
internal static class JsonText
{
    /// <summary>
    /// These return null rather than convert: a JSON string "5" gives null from AsInt, and so does a
    /// number with a fraction or one outside the int range.
    /// </summary>
    public static string? AsString(this JsonNode? n) => (n as JsonValue)?.TryGetValue<string>(out var s) == true ? s : null;
    public static bool? AsBool(this JsonNode? n) => (n as JsonValue)?.TryGetValue<bool>(out var b) == true ? b : null;
    public static int? AsInt(this JsonNode? n) => (n as JsonValue)?.TryGetValue<int>(out var i) == true ? i : null;
}

/// <summary>
/// Where Claude's limits stand, where everyone can see it.
/// </summary>
internal static class ClaudeLimitsBar
{
    /// <summary>
    /// AutoSize is off and the height fixed, so the bar keeps its size whatever text it shows.
    /// </summary>
    public static Label Create() => new()
    {
        Dock = DockStyle.Top,
        AutoSize = false,
        Height = 26,
        Padding = new Padding(8, 5, 0, 0),
        Text = "Limiti Claude: si vedono dopo la prima risposta.",
        ForeColor = Color.DimGray,
        BackColor = Color.FromArgb(243, 244, 246)
    };

    /// <summary>And says so loudly once the account is out of it.</summary>
    /// <param name="level">0 normal, 1 near, 2 out.</param>
    public static void Show(Label bar, string text, int level)
    {
        // Only level 2 adds the warning text; every level other than 1 and 2 gets the green
        // colours.
        bar.Text = level == 2 ? $"{text}  –  LIMITE RAGGIUNTO: Claude non risponde fino all'azzeramento" : text;
        (bar.BackColor, bar.ForeColor) = level switch
        {
            2 => (Color.FromArgb(254, 226, 226), Color.FromArgb(153, 27, 27)),
            1 => (Color.FromArgb(254, 243, 199), Color.FromArgb(146, 64, 14)),
            _ => (Color.FromArgb(220, 252, 231), Color.FromArgb(22, 101, 52))
        };
    }
}
