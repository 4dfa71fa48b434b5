/*
 * Tests which PowerShell scripts ReadOnlyCommands.IsReadOnly accepts as read-only.
 */
using Torvizo.Shared;

namespace Torvizo.Tests;

public class ReadOnlyCommandsTests
{
    /// <summary>
    /// Refused: a second command after ';', piping into Stop-Service, a trailing pipe, ipconfig
    /// /release, the Security log by name or by position, a path as a name, -First above 500, and
    /// an unlisted CIM class or a CIM query with no class.
    /// </summary>
    [Theory]
    [InlineData("Get-Service -Name Spooler | Where-Object Status -eq Running | Select-Object -First 5", true)]
    [InlineData("Get-WinEvent -LogName System -MaxEvents 50", true)]
    [InlineData("ipconfig /all", true)]
    [InlineData("Get-Service; Stop-Service Spooler", false)]
    [InlineData("Get-Service | Stop-Service", false)]
    [InlineData("Get-Service |", false)]
    [InlineData("ipconfig /release", false)]
    [InlineData("Get-WinEvent -LogName Security", false)]
    [InlineData("Get-WinEvent -Oldest Security", false)]
    [InlineData("Get-Service -Name C:\\x", false)]
    [InlineData("Get-Process -First 501", false)]
    [InlineData("Get-CimInstance Win32_BIOS", true)]
    [InlineData("Get-CimInstance -ClassName Win32_LogicalDisk -Property Size", true)]
    [InlineData("Get-CimInstance -ClassName Win32_Process", false)]
    [InlineData("Get-CimInstance -Property Name", false)]
    public void IsReadOnly(string script, bool allowed) =>
        Assert.Equal(allowed, ReadOnlyCommands.IsReadOnly(script));
}
