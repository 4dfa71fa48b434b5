/*
 * Tests MonthlyReport's monthly range and statistics across a daylight saving change, and the HTML
 * for a PC in the red state, with its problem, date and advice.
 */
using Torvizo.Shared;

namespace Torvizo.Tests;

public class MonthlyReportTests
{
    static readonly TimeZoneInfo Rome = TimeZoneInfo.FindSystemTimeZoneById("Europe/Rome");

    /// <summary>
    /// Builds a health point from times in text; the two floats and the optional time are the only
    /// values set.
    /// </summary>
    static HealthPoint Point(string at, float? ct, float? ca, string? cta = null) =>
        new(DateTimeOffset.Parse(at), ct, ca, null, null, null, null, cta is null ? null : DateTimeOffset.Parse(cta));

    [Fact]
    public void StatsOfADaylightSavingMonthCountLocalDays()
    {
        // In Europe/Rome March 2026 starts at +01:00 and ends at +02:00 (change on the 29th).
        var (start, end) = MonthlyReport.MonthRange(2026, 3, Rome);
        Assert.Equal(DateTimeOffset.Parse("2026-03-01T00:00+01:00"), start);
        Assert.Equal(DateTimeOffset.Parse("2026-04-01T00:00+02:00"), end);
        // The point at 23:59 on the 28th falls before the start, and the point at exactly the end
        // falls outside it. That leaves three points; the one at 00:30 is still 1 March in local
        // time.
        var stats = MonthlyReport.ComputeStats(new[]
        {
            Point("2026-02-28T23:59+01:00", 99, 99),
            Point("2026-03-01T00:30+01:00", 60, 40),   // 28 febbraio in UTC
            Point("2026-03-01T10:00+01:00", null, null),
            Point("2026-03-31T23:30+02:00", 90, 50, "2026-03-31T22:00+02:00"),
            Point("2026-04-01T00:00+02:00", 99, 99),
        }, start, end, Rome);
        // The 31 is the number of local days in March; 45 matches the mean of the second values 40
        // and 50, and 90 the larger first value.
        Assert.Equal(new MonthlyReport.Stats(3, 2, 31, 45f, 90f, DateTimeOffset.Parse("2026-03-31T22:00+02:00"),
            null, null, null), stats);
    }

    [Fact]
    public void RedPcShowsItsProblemAndAdvice()
    {
        const string text = "Schermate blu ripetute (proponi Torvizo)";
        var status = new HealthStatus("123456789", new HealthSettings("Rossi srl"), "rosso",
            [new HealthProblem("schermate-blu", "rosso", text)], null, "PC-UFFICIO");
        var pc = new MonthlyPc(status, null, [Point("2026-03-10T09:00+01:00", 91, 70)],
            [new ProblemEvent("schermate-blu", "rosso", text, DateTimeOffset.Parse("2026-03-10T08:00+01:00"), null, null)], []);
        var html = MonthlyReport.BuildHtml("Rossi srl", 2026, 3, [pc], new ReportBrand("<svg></svg>", "Assistenza"),
            DateTimeOffset.Parse("2026-04-01T09:00+02:00"), Rome);
        Assert.Contains("Richiede attenzione", html);
        Assert.Contains("PC-UFFICIO", html);
        // The event date is printed as dd/MM/yyyy in Rome time.
        Assert.Contains(">Importante</td><td>Schermate blu ripetute<br><span class=\"nota\">il 10/03/2026</span>", html);
        Assert.Contains("<li>Ci sono state schermate blu", html);
        Assert.Contains("<li>Il processore ha raggiunto 91 ", html);
    }
}
