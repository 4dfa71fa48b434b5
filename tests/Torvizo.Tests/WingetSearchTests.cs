/*
 * Checks WingetSearch.Read on captured output. The progress characters before the localized
 * header, separated by carriage returns, are skipped. Rows are cut at the header's columns into
 * name, id and version, and a blank column stays blank. Text with no table yields nothing.
 */
using Torvizo.Desktop;

namespace Torvizo.Tests;

public class WingetSearchTests
{
    [Fact]
    public void ReadsTheTableUnderItsLocalHeader()
    {
        var output = "\r   - \r   \\ \rNome               ID                    Versione     Corrispondenza  Origine\r\n" +
                     "-------------------------------------------------------------------------------\r\n" +
                     "Google Chrome      Google.Chrome         120.0.6099   Tag: chrome     winget\r\n" +
                     "Chrome Remote      Google.ChromeRemote   1.0                          winget\r\n";
        Assert.Equal([("Google Chrome", "Google.Chrome", "120.0.6099"), ("Chrome Remote", "Google.ChromeRemote", "1.0")],
            WingetSearch.Read(output));
        Assert.Empty(WingetSearch.Read("Nessun pacchetto trovato corrispondente ai criteri di input."));
    }
}
