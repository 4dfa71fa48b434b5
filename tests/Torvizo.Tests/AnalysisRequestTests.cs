/*
 * Tests how AnalysisRequest checks its folder list and its network and PC flags, and that a
 * request survives a trip through ToArgs and FromArgs, where the folders travel in the "cartelle"
 * key joined by '|'.
 */
using Torvizo.Shared;

namespace Torvizo.Tests;

public class AnalysisRequestTests
{
    /// <summary>
    /// The folder string is split on '|' with empty entries dropped, so "" gives an empty list:
    /// with no flag either there is nothing to analyse, the network flag alone is enough, and 21
    /// folders are too many.
    /// </summary>
    [Theory]
    [InlineData("", false, false, "niente da analizzare")]
    [InlineData("", true, false, null)]
    [InlineData("%DOCUMENTI%|C:\\Dati", false, false, null)]
    [InlineData("C:\\Da\"ti", false, true, "cartella non valida")]
    [InlineData("a|b|c|d|e|f|g|h|i|j|k|l|m|n|o|p|q|r|s|t|u", true, true, "troppe cartelle")]
    public void Validate(string folders, bool rete, bool pc, string? reason) =>
        Assert.Equal(reason, new AnalysisRequest(folders.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).ToList(), rete, pc).Validate());

    [Fact]
    public void ArgsGiveTheRequestBack()
    {
        var args = new AnalysisRequest(["C:\\Dati", "D:\\Foto di casa"], false, true).ToArgs();
        Assert.Equal("C:\\Dati|D:\\Foto di casa", args["cartelle"]);
        var back = AnalysisRequest.FromArgs(args);
        Assert.Equal(new[] { "C:\\Dati", "D:\\Foto di casa" }, back.Cartelle);
        Assert.False(back.Rete);
        Assert.True(back.Pc);
        // Without "cartelle" FromArgs gives an empty list, and "si" does not count as true for the
        // network flag.
        var empty = AnalysisRequest.FromArgs(new Dictionary<string, string> { ["rete"] = "si" });
        Assert.Empty(empty.Cartelle);
        Assert.False(empty.Rete);
    }
}
