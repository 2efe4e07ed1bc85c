/*
 * Serves byte ranges of a remote video of known length to output streams, taking the first bytes
 * from an in-memory opening and the rest from 128 KiB blocks numbered from the end of that
 * opening. A block comes from the caller's selected blocks, an eight-slot ring of recent blocks, a
 * temporary spill file or an in-flight download. Otherwise it is fetched by one HTTP range request
 * covering up to eight consecutive missing blocks. Responses are checked against the known length
 * and the first ETag and Last-Modified seen, and if the server ignores Range, reads fall back to
 * streaming the whole body. One lock guards the shared state, and DisposeAsync cancels downloads
 * and deletes the spill file.
 */
using System.Buffers;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

namespace TalriRel.Windows;

internal sealed class IncomingVideoCache : IAsyncDisposable
{
    internal const int BlockSize = 131_072;
    private const int BlocksPerRequest = 8;
    private readonly HttpClient client;
    private readonly Uri origin;
    private readonly long length;
    private readonly ReadOnlyMemory<byte> opening;
    private readonly IReadOnlyDictionary<long, byte[]>? selected;
    private readonly object gate = new();
    private readonly CancellationTokenSource life = new();
    /// <summary>
    /// Concurrent readers of a block being downloaded await the same task, which Fetch completes,
    /// faults or cancels.
    /// </summary>
    private readonly Dictionary<long, TaskCompletionSource<byte[]>> loading = [];
    private readonly Dictionary<long, long> offsets = [];
    /// <summary>
    /// Slot is block index modulo 8, so one batch of eight consecutive blocks fills each slot once;
    /// an evicted block may still be in the spill file.
    /// </summary>
    private readonly (long Index, byte[]? Bytes)[] recent = new (long, byte[]?)[BlocksPerRequest];
    private FileStream? store;
    private bool storageUnavailable, closed;
    /// <summary>
    /// Volatile because Fetch sets it and CopyTo reads it without taking the lock.
    /// </summary>
    private volatile bool rangeIgnored;
    private string? entityTag;
    private DateTimeOffset? modified;

    public IncomingVideoCache(
        HttpClient client, Uri origin, long length, ReadOnlyMemory<byte> opening,
        IReadOnlyDictionary<long, byte[]>? selectedBlocks = null)
    {
        this.client = client;
        this.origin = origin;
        this.length = length;
        this.opening = opening;
        selected = selectedBlocks;
    }

    public long Length => length;

    public Task CopyTo(Stream output, long first, long last, CancellationToken token) =>
        CopyTo(output, first, last, token, continuous: false);

    internal async Task CopyTo(
        Stream output, long first, long last, CancellationToken token, bool continuous)
    {
        if (first < 0 || first > last || last >= length)
            throw new ArgumentOutOfRangeException(nameof(first));
        // Linking to the session token lets DisposeAsync cancel reads in progress; BeginRead
        // refuses new reads once closed.
        using var request = BeginRead(token);
        token = request.Token;
        token.ThrowIfCancellationRequested();
        if (first < opening.Length)
        {
            // With a 1000-byte opening, a request for 500 to 1500 writes min(1001, 500) = 500
            // bytes here and continues at 1000.
            var prefix = (int)Math.Min(last - first + 1, opening.Length - first);
            await output.WriteAsync(opening.Slice((int)first, prefix), token).ConfigureAwait(false);
            first += prefix;
            if (first <= last) await output.FlushAsync(token).ConfigureAwait(false);
        }
        // A continuous read lets batches read ahead to the end of the file; otherwise they stop at
        // the block holding last.
        var lastBlock = ((continuous ? length - 1 : last) - opening.Length) / BlockSize;
        while (first <= last)
        {
            token.ThrowIfCancellationRequested();
            // With a 1000-byte opening, position 1000 + 3 × 131072 + 5 is block 3, byte 5.
            var block = (first - opening.Length) / BlockSize;
            // Once a server has ignored a range request, blocks outside the selected set go to the
            // sequential download, even if cached.
            if (rangeIgnored && selected?.ContainsKey(block) != true) break;
            byte[] bytes;
            try { bytes = await ReadBlock(block, lastBlock, token).ConfigureAwait(false); }
            catch (RangeIgnoredException) { break; }
            var position = (int)((first - opening.Length) % BlockSize);
            var count = (int)Math.Min(last - first + 1, bytes.Length - position);
            await output.WriteAsync(bytes.AsMemory(position, count), token).ConfigureAwait(false);
            first += count;
        }
        if (first <= last) await CopySequential(output, first, last, token).ConfigureAwait(false);
    }

    private CancellationTokenSource BeginRead(CancellationToken token)
    {
        lock (gate)
        {
            if (closed) throw new OperationCanceledException("Video session ended");
            return CancellationTokenSource.CreateLinkedTokenSource(token, life.Token);
        }
    }

    /// <summary>
    /// Requires a plain 200 of the expected length, discards everything before first (with first at
    /// 100000 and a 65536-byte buffer, 65536 then 34464 bytes) and stops after last.
    /// </summary>
    private async Task CopySequential(Stream output, long first, long last, CancellationToken token)
    {
        using var response = await client.GetAsync(origin, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        if (response.StatusCode != HttpStatusCode.OK || response.Content.Headers.ContentRange != null ||
            response.Content.Headers.ContentLength is { } total && total != length)
            throw new IOException("The original video length changed.");
        CheckIdentity(response);
        using var input = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
        var buffer = ArrayPool<byte>.Shared.Rent(64 * 1024);
        try
        {
            var position = 0L;
            while (position <= last)
            {
                var needed = position < first ? first - position : last - position + 1;
                var part = buffer.AsMemory(0, (int)Math.Min(needed, buffer.Length));
                await input.ReadExactlyAsync(part, token).ConfigureAwait(false);
                if (position >= first) await output.WriteAsync(part, token).ConfigureAwait(false);
                position += part.Length;
            }
        }
        finally { ArrayPool<byte>.Shared.Return(buffer); }
    }

    private long Offset(long index) => opening.Length + index * BlockSize;
    /// <summary>
    /// BlockSize except for the final block, which holds whatever remains.
    /// </summary>
    private int Size(long index) => (int)Math.Min(BlockSize, length - Offset(index));

    private ValueTask<byte[]> ReadBlock(long index, long last, CancellationToken token)
    {
        List<TaskCompletionSource<byte[]>>? request = null;
        Task<byte[]> wait;
        // Choosing a source and registering downloads happen under the lock, so a block is never
        // requested twice at once.
        lock (gate)
        {
            if (closed) throw new OperationCanceledException("Video session ended");
            if (selected?.TryGetValue(index, out var bytes) == true) return ValueTask.FromResult(bytes);
            var entry = recent[index % BlocksPerRequest];
            if (entry.Index == index && entry.Bytes != null) return ValueTask.FromResult(entry.Bytes);
            if (offsets.TryGetValue(index, out var offset))
            {
                // A failed spill read turns spilling off for the session and falls through to
                // downloading the block again.
                try
                {
                    var spilled = new byte[Size(index)];
                    store!.Position = offset;
                    store.ReadExactly(spilled);
                    recent[index % BlocksPerRequest] = (index, spilled);
                    return ValueTask.FromResult(spilled);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { DropStore(); }
            }
            if (!loading.TryGetValue(index, out var task))
            {
                request = [];
                // Stops at the first block already available or loading, so each request covers
                // one contiguous run of missing blocks; index itself always qualifies, so
                // request[0] exists.
                for (var next = index; next <= last && request.Count < BlocksPerRequest; next++)
                {
                    var buffered = recent[next % BlocksPerRequest];
                    if (selected?.ContainsKey(next) == true || offsets.ContainsKey(next) ||
                        loading.ContainsKey(next) || (buffered.Bytes != null && buffered.Index == next)) break;
                    // Fetch completes these tasks while holding the lock, so awaiting readers must
                    // not resume inline inside it.
                    var created = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
                    loading.Add(next, created);
                    request.Add(created);
                }
                task = request[0];
            }
            wait = task.Task;
        }
        if (request != null) _ = Fetch(index, request);
        // WaitAsync lets one caller give up without cancelling the shared download others may
        // await.
        return new ValueTask<byte[]>(wait.WaitAsync(token));
    }

    private async Task Fetch(long start, List<TaskCompletionSource<byte[]>> batch)
    {
        var finished = 0;
        try
        {
            var token = life.Token;
            var first = Offset(start);
            // With a 1000-byte opening, eight full blocks from block 2 span bytes 263144 through
            // 1311719.
            var last = Offset(start + batch.Count - 1) + Size(start + batch.Count - 1) - 1;
            using var request = new HttpRequestMessage(HttpMethod.Get, origin);
            request.Headers.Range = new RangeHeaderValue(first, last);
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
            var range = response.Content.Headers.ContentRange;
            // A 200 means Range was ignored: the flag steers later reads away from blocks, and the
            // exception sends current waiters to the sequential download.
            if (response.StatusCode == HttpStatusCode.OK)
            {
                rangeIgnored = true;
                throw new RangeIgnoredException();
            }
            response.EnsureSuccessStatusCode();
            if (response.StatusCode != HttpStatusCode.PartialContent || range?.Unit != "bytes" ||
                range.From != first || range.To != last || range.Length != length ||
                response.Content.Headers.ContentLength is { } received && received != last - first + 1)
                throw new IOException("The original video range changed.");
            CheckIdentity(response);
            using var input = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
            // Each block is handed out as it arrives, so the first waiter continues before the
            // batch is read.
            while (finished < batch.Count)
            {
                var index = start + finished;
                var bytes = new byte[Size(index)];
                await input.ReadExactlyAsync(bytes, token).ConfigureAwait(false);
                lock (gate)
                {
                    // Checking under the lock keeps a block from being saved or published after
                    // DisposeAsync cleared the cache.
                    token.ThrowIfCancellationRequested();
                    if (closed) throw new OperationCanceledException(token);
                    Save(index, bytes);
                    loading.Remove(index);
                    batch[finished].SetResult(bytes);
                }
                finished++;
            }
        }
        catch (Exception ex)
        {
            lock (gate)
            {
                // Only undelivered blocks are failed; reading Task.Exception marks the fault
                // observed so an unawaited failure raises no UnobservedTaskException.
                for (var next = finished; next < batch.Count; next++)
                {
                    loading.Remove(start + next);
                    if (ex is OperationCanceledException) batch[next].TrySetCanceled();
                    else { batch[next].TrySetException(ex); _ = batch[next].Task.Exception; }
                }
            }
        }
    }

    /// <summary>
    /// A header absent on either side is not compared.
    /// </summary>
    private void CheckIdentity(HttpResponseMessage response)
    {
        var tag = response.Headers.ETag?.ToString();
        var stamp = response.Content.Headers.LastModified;
        lock (gate)
        {
            if (entityTag != null && tag != null && entityTag != tag ||
                modified is { } saved && stamp is { } observed && saved != observed)
                throw new IOException("The original video changed during this session.");
            entityTag ??= tag;
            modified ??= stamp;
        }
    }

    /// <summary>
    /// Called under the lock; the spill file is created on first use and deleted on close, and any
    /// file error turns spilling off for the session.
    /// </summary>
    private void Save(long index, byte[] bytes)
    {
        recent[index % BlocksPerRequest] = (index, bytes);
        if (storageUnavailable) return;
        try
        {
            store ??= new FileStream(
                Path.Combine(Path.GetTempPath(), $"muplex-video-{Guid.NewGuid():N}.tmp"),
                FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.DeleteOnClose);
            var offset = store.Seek(0, SeekOrigin.End);
            store.Write(bytes);
            offsets[index] = offset;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { DropStore(); }
    }

    private void DropStore()
    {
        storageUnavailable = true;
        // Clearing offsets keeps ReadBlock from seeking in a file that is gone.
        offsets.Clear();
        try { store?.Dispose(); }
        catch (IOException) {/* The temporary file is orphaned at worst. */}
        store = null;
    }

    public async ValueTask DisposeAsync()
    {
        Task[] pending;
        lock (gate)
        {
            if (closed) return;
            // Once closed, BeginRead, ReadBlock and Fetch take no new work and publish no blocks.
            closed = true;
            pending = loading.Values.Select(entry => entry.Task).ToArray();
            Array.Clear(recent);
            DropStore();
        }
        await life.CancelAsync().ConfigureAwait(false);
        // Waits for downloads to settle, ignoring outcomes, before disposing the token source
        // Fetch uses.
        await Task.WhenAll(pending).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
        life.Dispose();
    }

    private sealed class RangeIgnoredException() : IOException();
}
