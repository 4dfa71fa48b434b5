/*
 * Checks that two SingleInstance objects on one profile split into a first and a later one, and
 * that options forwarded by the later one reach the first one's listener unchanged.
 */
using Torvizo.Desktop;

namespace Torvizo.Tests;

public class SingleInstanceTests
{
    [Fact]
    public void LaterStartForwardsItsOptionsToTheFirst()
    {
        // A profile of this run only, so that parallel runs on the machine do not meet.
        var profile = "prova" + Guid.NewGuid().ToString("N");
        using var first = new SingleInstance(profile);
        using var second = new SingleInstance(profile);
        Assert.True(first.IsFirst);
        Assert.False(second.IsFirst);

        var received = new TaskCompletionSource<StartupOptions>();
        // TrySetResult ignores any delivery after the first, so only the first forwarded options
        // are compared.
        first.Listen(options => received.TrySetResult(options));
        var sent = StartupOptions.Parse(["--profile", profile, "--richiedi-assistenza", "--nome", "Mario Rossi"]);
        second.ForwardToFirst(sent);

        Assert.True(received.Task.Wait(TimeSpan.FromSeconds(30)));
        Assert.Equal(sent, received.Task.Result);
    }
}
