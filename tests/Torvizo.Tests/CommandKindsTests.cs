/*
 * Tests CommandKinds.Validate's reason for each kind of remote command and the one-line text that
 * Describe builds for lists and logs.
 */
using Torvizo.Shared;

namespace Torvizo.Tests;

public class CommandKindsTests
{
    // "chiave=valore" separated by "&".
    static RemoteCommand Command(string kind, string args) => new(new string('a', 32), "123456789", kind,
        args.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries).Select(a => a.Split('='))
            .ToDictionary(a => a[0], a => a[1]), DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(1));

    /// <summary>
    /// 24:00 is not a valid time, and a winget ID starting with '-' is refused. A quote in a
    /// program name is refused, as are a file name starting with "..", a size of 0 and 5 seconds as
    /// a time limit. Analysis reasons carry the "analisi: " prefix, unknown kinds fail, and nine
    /// parameters are too many.
    /// </summary>
    [Theory]
    [InlineData("riavvia", "quando=ore:23:59", null)]
    [InlineData("riavvia", "quando=ore:24:00", "orario non valido")]
    [InlineData("winget-installa", "id=-Editore.Programma", "ID del programma non valido")]
    [InlineData("winget-aggiorna", "id=tutti", null)]
    [InlineData("disinstalla", "nome=Prog\"ramma", "nome del programma non valido")]
    [InlineData("installa-file", "sha256=0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef&nome=..setup.exe&dimensione=10", "nome del file non valido")]
    [InlineData("installa-file", "sha256=0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef&nome=setup.msi&dimensione=0", "dimensione non valida")]
    [InlineData("scansione-antivirus", "tipo=totale", "tipo di scansione non valido")]
    [InlineData("powershell", "script=Get-Date&secondi=5", "tempo massimo non valido")]
    [InlineData("analisi", "rete=0", "analisi: niente da analizzare")]
    [InlineData("formatta", "", "comando sconosciuto")]
    [InlineData("pulizia", "a=1&b=2&c=3&d=4&e=5&f=6&g=7&h=8&i=9", "parametri non validi")]
    public void Validate(string kind, string args, string? reason) =>
        Assert.Equal(reason, CommandKinds.Validate(Command(kind, args)));

    [Fact]
    public void ValueLimitIsLargerOnlyForThePowerShellScript()
    {
        // The script is 2009 characters. It passes as a PowerShell script, but the same value as a
        // program name fails, so the length limit depends on the parameter.
        var script = "Get-Date " + new string('x', 2000);
        Assert.Null(CommandKinds.Validate(Command("powershell", "script=" + script)));
        Assert.Equal("parametri non validi", CommandKinds.Validate(Command("disinstalla", "nome=" + script)));
    }

    /// <summary>
    /// For PowerShell, blank leading lines are skipped and the first line with text is trimmed; an
    /// unknown kind is described by its own name.
    /// </summary>
    [Theory]
    [InlineData("riavvia", "quando=ore:08:30", "Riavvio alle 08:30")]
    [InlineData("windows-update", "riavvio=mai", "Windows Update (senza riavvio)")]
    [InlineData("winget-aggiorna", "id=tutti", "Aggiorna tutti i programmi")]
    [InlineData("analisi", "pc=1&rete=0&cartelle=C:\\Dati", "Analisi di PC, cartelle")]
    [InlineData("powershell", "script=\r\n  \r\n Get-Service | Format-List \r\nGet-Date", "PowerShell: Get-Service | Format-List")]
    [InlineData("formatta", "", "formatta")]
    public void Describe(string kind, string args, string text) =>
        Assert.Equal(text, CommandKinds.Describe(Command(kind, args)));

    /// <summary>
    /// A first line of 100 characters is cut to 80 and followed by "...".
    /// </summary>
    [Fact]
    public void DescribeCutsALongFirstLine() =>
        Assert.Equal("PowerShell: " + new string('x', 80) + "...",
            CommandKinds.Describe(Command("powershell", "script=" + new string('x', 100))));
}
