using Torvizo.Desktop;

namespace Torvizo.Tests;

public class MonthlyReportFormTests
{
    [Theory]
    [InlineData("Riepilogo marzo 2026 - Rossi: sede/uffici?", "Riepilogo marzo 2026 - Rossi_ sede_uffici_")]
    [InlineData("analisi PC. ", "analisi PC")]
    [InlineData("con", "_con")]
    [InlineData("COM1.txt", "_COM1.txt")]
    [InlineData("", "_")]
    public void SafeNameGivesANameWindowsAccepts(string title, string expected) =>
        Assert.Equal(expected, MonthlyReportForm.SafeName(title));
}
