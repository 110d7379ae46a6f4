/*
 * Serializes MAP and PBAP channel opens with one single-slot semaphore per profile, and after each
 * release enforces a 1200 ms pause before that profile's next open. Callers take the gate, await
 * the cooldown, then call Release for the same profile.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Continuum.Native;

// Two separate locks so MAP and PBAP don't starve each other.
internal static class RfcommChannelCoordinator
{
    internal static async Task WaitForCooldownAsync(bool map)
    {
        // The MinValue start makes the first wait zero. Once the cooldown has passed, remaining is
        // negative and nothing is awaited.
        var remaining = (map ? MapNextOpen : PbapNextOpen) - DateTimeOffset.UtcNow;
        if (remaining > TimeSpan.Zero)
            await Task.Delay(remaining);
    }

    internal static void Release(bool map)
    {
        if (map)
        {
            // The stamp is set before the gate is released, so the next holder already sees the
            // new cooldown.
            MapNextOpen = DateTimeOffset.UtcNow.AddMilliseconds(1200);
            MapGate.Release();
            return;
        }
        PbapNextOpen = DateTimeOffset.UtcNow.AddMilliseconds(1200);
        PbapGate.Release();
    }

    internal static readonly SemaphoreSlim MapGate = new(1, 1);
    internal static readonly SemaphoreSlim PbapGate = new(1, 1);
    private static DateTimeOffset MapNextOpen = DateTimeOffset.MinValue;
    private static DateTimeOffset PbapNextOpen = DateTimeOffset.MinValue;
}
