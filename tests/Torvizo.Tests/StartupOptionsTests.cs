/*
 * Checks StartupOptions.Parse. Unknown flags are ignored, a repeated option keeps its first value,
 * and the profile drops other characters, falling back to the default when no letters remain.
 */
using Torvizo.Desktop;

namespace Torvizo.Tests;

public class StartupOptionsTests
{
    [Fact]
    public void ParseReadsFlagsAndFirstValues() =>
        Assert.Equal(new StartupOptions("myprof1", true, "Anna", null, false), StartupOptions.Parse(
            ["--profile", "my-prof_1", "--nome", "Anna", "--sconosciuto", "--richiedi-assistenza", "--nome", "Bea", "--messaggio"]));

    [Fact]
    public void ProfileWithoutLettersIsTheDefault() =>
        Assert.Equal(AppEdition.DefaultProfile, StartupOptions.Parse(["--profile", "../..", "--chiudi-a-fine-sessione"]).Profile);
}
