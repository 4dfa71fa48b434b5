/*
 * Tests that Limits.CleanText removes whitespace and control characters, cuts to the maximum and
 * gives null when nothing is left.
 */
using Torvizo.Shared;

namespace Torvizo.Tests;

public class LimitsTests
{
    /// <summary>
    /// The inner tab is removed, not just trimmed; " Mario Rossi" loses its leading space before
    /// being cut to 5.
    /// </summary>
    [Theory]
    [InlineData(null, 10, null)]
    [InlineData(" \t\r\n ", 10, null)]
    [InlineData("\u0001\u0002", 10, null)]
    [InlineData("  Mario\tRossi\n ", 80, "MarioRossi")]
    [InlineData(" Mario Rossi", 5, "Mario")]
    public void CleanText(string? text, int max, string? clean) =>
        Assert.Equal(clean, Limits.CleanText(text, max));
}
