/*
 * Keeps a count that threads raise and lower atomically, each call returning the new value.
 */
using System.Threading;

namespace Torvizo.Desktop;

/// <summary>
/// Counts pending operations.
/// </summary>
public sealed class PendingCounter
{
    private int _value;

    public int Increment() => Interlocked.Increment(ref _value);

    public int Decrement() => Interlocked.Decrement(ref _value);
}
