using Windows.Networking.Sockets;

namespace Continuum.Native;

// Keeps one connection between operations and reopens it only after a failure.
internal sealed class RetainedSession<T> where T : class, IDisposable
{
    private readonly Func<Task<T>> open;
    private readonly Action<string>? record;
    /// <summary>
    /// Serializes opening, operations and closing. It is not reentrant: an operation that calls
    /// back into the same session waits on itself forever.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private T? current;
    public RetainedSession(Func<Task<T>> open, Action<string>? record = null)
    {
        this.open = open;
        this.record = record;
    }

    private void Observe(string value)
    {
        // Recording failures are swallowed so a logging sink can never replace an operation's
        // result or its exception.
        try { record?.Invoke(value); } catch { }
    }

    internal async Task<TResult> ExecuteAsync<TResult>(Func<T, Task<TResult>> operation)
    {
        await gate.WaitAsync();
        try
        {
            if (current == null) { current = await open(); Observe("opened"); }
            else Observe("reused");
            return await operation(current);
        }
        catch
        {
            // Any failure, whether from open or from the operation, drops the connection so the
            // next call opens a fresh one. The original exception is rethrown unchanged.
            Release();
            Observe("invalidated");
            throw;
        }
        finally { gate.Release(); }
    }

    private void Release()
    {
        var discarded = current;
        // Cleared before disposing, so a Dispose that throws still leaves the session empty and
        // ready to reopen.
        current = null;
        try { discarded?.Dispose(); } catch { }
    }

    internal async Task CloseAsync()
    {
        // Waits for any running operation to finish before disposing. A later ExecuteAsync then
        // opens a new connection.
        await gate.WaitAsync();
        try { Release(); Observe("closed"); }
        finally { gate.Release(); }
    }
}

// RFCOMM transport establishment. SDP may choose a different but equally valid
// device address on each pass; this binds the whole bounded attempt to one
// identity rather than only individual operations inside ResolveAsync.
internal static class RfcommTransport
{
    internal static Task<OpenedTransport<ResolvedRfcommService, StreamSocket>> OpenAsync(
        Guid serviceUuid, string profile, TimeSpan? budget = null)
    {
        // Shared by every pass of this one call. The first successful resolution pins the address,
        // and later passes resolve against it. A null result keeps the earlier pin, and each
        // OpenAsync call starts unpinned.
        ulong? selectedAddress = null;
        return SafeTransportConnect.OpenAsync(
            profile,
            async (fresh, deadline) =>
            {
                var resolved = await RfcommServiceResolver.ResolveAsync(
                    serviceUuid, fresh, deadline, selectedAddress);
                if (resolved != null) selectedAddress = resolved.Address;
                return resolved;
            },
            ConnectAsync,
            budget);
    }

    private static async Task<StreamSocket> ConnectAsync(
        ResolvedRfcommService resolved, RecoveryDeadline deadline)
    {
        var socket = new StreamSocket();
        Windows.Foundation.IAsyncAction? operation = null;
        Task? connectTask = null;
        try
        {
            var connectDeadline = deadline.Slice(TimeSpan.FromSeconds(8));
            operation = socket.ConnectAsync(
                resolved.Service.ConnectionHostName,
                resolved.Service.ConnectionServiceName);
            connectTask = operation.AsTask();
            await connectTask.WaitAsync(connectDeadline);
            // On success the caller owns the socket and must dispose it.
            return socket;
        }
        catch
        {
            // Task.WaitAsync abandons the connection task; close both the
            // native operation and the socket, then rethrow the original failure.
            try { operation?.Cancel(); } catch { }
            socket.Dispose();
            // Observes the abandoned task's eventual fault so it is not reported as an unobserved
            // task exception.
            if (connectTask != null)
                connectTask.ContinueWith(
                    completed => { _ = completed.Exception; },
                    TaskScheduler.Default);
            throw;
        }
    }
}

// Bounded cache of message bodies; stored bodies are reused for five minutes.
internal sealed class SessionBodyCache
{
    private sealed record Entry(string Body, long At);
    private readonly int maximumEntries;
    private readonly int maximumCharacters;
    private readonly Dictionary<string, Entry> entries = new();
    // Sequence number of the latest read of each key, so reads favour keys
    // that have not been read recently.
    private readonly Dictionary<string, long> lastRead = new();
    private readonly Func<long> clock;
    private int characters;
    private long sequence;

    public SessionBodyCache(
        Func<long>? now = null, int maximumEntries = 256,
        int maximumCharacters = 4 * 1024 * 1024)
    {
        this.maximumEntries = maximumEntries;
        this.maximumCharacters = maximumCharacters;
        this.clock = now ?? (() => Environment.TickCount64);
    }

    // Reads at most maximumNewReads bodies through the supplied reader and
    // uses stored bodies, where there are any, for the rest of the listing.
    internal async Task<List<T>> HydrateAsync<T>(
        IReadOnlyList<T> listing, Func<T, string> key,
        Func<T, Task<string>> read, Func<T, string, T> withBody,
        Func<bool> mayStartRead, int maximumNewReads = 20)
    {
        var result = new Dictionary<int, T>();
        var reads = 0;
        var pending = new List<(int Index, string Key, bool Stored)>();
        for (var index = 0; index < listing.Count; index++)
        {
            var message = listing[index];
            var item = key(message);
            var stored = entries.TryGetValue(item, out var current);
            result[index] = stored ? withBody(message, current!.Body) : message;
            // Fresh means stored less than 300,000 ms ago, which is five minutes on the default
            // TickCount64 clock. Age counts from when the body was stored, not when it was last
            // read. An expired entry keeps its old body in the result unless a read below replaces
            // it.
            if (stored && clock() - current!.At < 300_000) continue;
            pending.Add((index, item, stored));
        }
        // Spend limited live reads on messages without stored bodies first,
        // then on expired ones, least recently read first.
        foreach (var request in pending
            .OrderBy(item => item.Stored)
            .ThenBy(item => lastRead.GetValueOrDefault(item.Key)))
        {
            // The limit and mayStartRead are checked before each read. Once reads stop, unstored
            // messages stay as listed. Listing items that share a key are each read separately and
            // each counts against the limit. A read that throws ends the whole call, but bodies
            // already read stay cached.
            if (reads >= maximumNewReads || !mayStartRead()) break;
            reads++;
            var message = listing[request.Index];
            var body = await read(message);
            Remember(request.Key, body);
            result[request.Index] = withBody(message, body);
        }
        // Ordering by index gives exactly one item per listing entry, in listing order.
        return result.OrderBy(item => item.Key).Select(item => item.Value).ToList();
    }

    private void Remember(string key, string body)
    {
        // Record the read independently of whether the body is cached.
        lastRead[key] = ++sequence;
        // Read history is capped separately from entries, at twice the larger of 256 and
        // maximumEntries (512 by default). The lowest sequence is dropped first.
        while (lastRead.Count > Math.Max(256, maximumEntries) * 2)
            lastRead.Remove(lastRead.MinBy(item => item.Value).Key);
        // The old body is removed first so its characters are not counted twice and it does not
        // count against either limit.
        if (entries.Remove(key, out var previous)) characters -= previous.Body.Length;
        // A body that can never fit is not cached, and any earlier body for the key is already
        // gone.
        if (maximumEntries <= 0 || body.Length > maximumCharacters) return;
        // There is always an entry to evict here. A full count implies a positive maximumEntries,
        // and since the body fits the cap, an overflow implies other characters are held.
        while (entries.Count >= maximumEntries || characters + body.Length > maximumCharacters)
        {
            // Evicts by store time, not by last read.
            var oldest = entries.MinBy(item => item.Value.At);
            characters -= oldest.Value.Body.Length;
            entries.Remove(oldest.Key);
        }
        entries[key] = new Entry(body, clock());
        // Characters counts UTF-16 code units, so the cap is on string length, not bytes.
        characters += body.Length;
    }
}
