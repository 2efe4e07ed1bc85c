namespace TalriRel.Windows;

/* The Android model, except the GStreamer pipeline is owned by MainWindow.
   Lock ordering: Incoming, then LiveColorFrame.  The selection reserve is sender rather than call data. */
sealed class Incoming(long id, string kind, Uri uri, WallTile? wall, bool loop, bool defer, System.Net.IPAddress source,
    int port = 0, string? code = null) {
    public long Id { get; } = id;
    public string Kind { get; } = kind;
    public bool GroupFile { get; } = kind == "video" && defer;
    public Uri Uri { get; } = uri;
    public WallTile? Wall { get; } = wall;
    /* The session remains wall intent after the sender’s retry budget anchors its camera. */
    public bool WallSession { get; init => field = value; } = wall != null;
    /* Lifecycle tracking starts before pipeline sampling; GroupFile selection remains unchanged. */
    public bool LiveLifecycleOnly { get; init; }
    /* Causal same-group conversation; changing it must replace the generation. */
    public string? Conversation { get; init; }

    public sealed record LiveRoute(System.Net.IPAddress Host, int Port, long Generation);
    LiveRoute? mediaRoute;
    System.Threading.CancellationTokenSource? connectedRoute;

    /* HostChanged and Offer may arrive in either order; the older endpoint must lose. */
    public bool SetRoute(LiveRoute next)
    {
        lock (this)
        {
            var current = mediaRoute ?? new LiveRoute(Source, Port, 0);
            // Generation orders routes: an offer not newer than the current one is dropped, and
            // the return is true only when it repeats the current route exactly. Before any offer,
            // the observed Source and Port act as generation 0, so a route must carry generation 1
            // or higher to replace them.
            if (next.Generation <= current.Generation) return current == next;
            mediaRoute = next;
            // Cancelling the connected work makes the holder of BeginRoute reconnect to the newer
            // endpoint instead of streaming to the one that lost.
            connectedRoute?.Cancel();
            return true;
        }
    }
    public LiveRoute BeginRoute(System.Threading.CancellationTokenSource work)
    {
        lock (this) { connectedRoute = work; return mediaRoute ?? new LiveRoute(Source, Port, 0); }
    }
    public void EndRoute(System.Threading.CancellationTokenSource work)
    {
        // Only the registering work may clear the slot; a later BeginRoute has already replaced
        // it, and its token must stay cancellable.
        lock (this) { if (ReferenceEquals(connectedRoute, work)) connectedRoute = null; }
    }

    /* Observed network truth; keeps the endpoint itself outside records. */
    public System.Net.IPAddress Source { get; } = source;
    public int Port { get; } = port;
    public string? Code { get; } = code;
    public DesktopMirrorStream? MirrorStream { get; init; }
    public string? Protocol { get; init; }
    public bool RequestedScreen { get; init; }
    public string Suffix { get; init; } = ".mp4";
    public double StreamVolume = 1;
    public bool StreamMuted;
    public long DesiredPosition;
    /// <summary>
    /// While a sampled revision differs from the commanded one, the revision reported as applied is
    /// the sampled one; only after the sample catches up does the control revision count as
    /// applied.
    /// </summary>
    public long AppliedControlRevision => Interlocked.Read(in SampledPlaybackRevision) != Interlocked.Read(in PlaybackCommandRevision)
        ? Interlocked.Read(in SampledPlaybackRevision) : Interlocked.Read(in ControlRevision);
    public System.ReadOnlyMemory<byte> SelectionHead;
    public IncomingVideoCache? FileCache;
    public TalriRelNode.ReceivedOpening? SelectedOpening;
    /* Kind stays picture until the first browser pixel, so Config release cannot erase this custody. */
    internal TalriRelNode.OpeningPixels? PrivateOpening;
    internal System.Threading.Tasks.Task<TalriRelNode.OpeningPixels>? NextPrivateOpening;
    internal long PrivateOpeningPts, PrivateShowNs;
    public System.Threading.CancellationTokenSource? ImageWork;
    public System.Threading.Tasks.Task<System.Windows.Media.Imaging.BitmapSource>? ImagePreparation;
    public string PlayerEpoch { get; } = Guid.NewGuid().ToString();
    public volatile bool Loop = loop, Play = !defer, Prepared, Moving;
    public volatile bool Failed, Completed;
    public long Position, Duration, ControlRevision, PlaybackCommandRevision, EffectivePlaybackRevision;
    public long SampledPlaybackRevision;
    public double FileFrameRate;
    public FileFrameInterval? FileInterval;
    System.Threading.Tasks.TaskCompletionSource? fileControlChanged, firstFileMovement, nextFilePicture;
    (long Position, long At)[]? recentFilePictures;
    int nextPictureIndex, pictureCount;
    public volatile float Speed = 1f;
    public float SampledSpeed = 1f;
    public Func<System.Threading.CancellationToken, System.Threading.Tasks.Task>? RefreshFileSample;
    public long LiveFrames, LastLiveFrameMs, LiveInputs, InputsAtDisplay, LastInputMs, InputRunStartMs, LastVisibleStallMs;
    public long SampledAt;
    /* Physical-human trailing directive: SeekPosition is all-lock; announced replay/anchor are direction. */
    public long SeekPosition = -1;
    public int SeekSequence, JoinSeekSequence;
    public FileStartAnchor? FileStart;
    public NativeFileLoop? NativeLoop;
    public long ScheduledReplay;
    public int ReplaySeekSequence;
    public System.Threading.CancellationTokenSource? ActiveFileRead;

    /* The file this cast plays. Each file takes the next generation, by which the window drops work queued for an older one. */
    public sealed class PlayedFile(Incoming cast)
    {
        public long Generation { get; } = TalriRelNode.NextFileGeneration();
        /* What the player learned on opening: the length, and whether the file has pictures; an opened file is prepared. */
        public void MediaInformation(long durationNs, bool video)
        {
            if (durationNs > 0) System.Threading.Interlocked.Exchange(ref cast.Duration, durationNs / 1_000_000);
            cast.pictures = video;
            cast.Prepared = true;
        }
    }
    PlayedFile? mediaFile;
    bool? pictures;
    public PlayedFile MediaFile => System.Threading.LazyInitializer.EnsureInitialized(ref mediaFile, () => new(this));
    /* A video until its player finds no pictures in it. */
    public bool Video => pictures ?? Kind == "video";

    /* The player reached the end of a file that does not loop. */
    internal void FileEnded()
    {
        lock (this) { Completed = true; SetFileMoving(false); NotifyFilePicture(); }
    }

    /* Player intents performed by TalriRelPlay take precedence only during one bounded media seek. */

    internal async System.Threading.Tasks.ValueTask<long?> FindShownFilePicture(long position, long revision, long sampleAt, long deadline,
        System.Threading.CancellationToken token)
    {
        while (true)
        {
            System.Threading.Tasks.Task waiting;
            long remaining;
            lock (this)
            {
                if (pictureCount == 0 || !Prepared || !Play || !Moving || Failed || Completed
                    || (NativeLoop is { } snapshotLoop && sampleAt < snapshotLoop.At)
                    || ControlRevision != revision || AppliedControlRevision != revision) return null;
                var observed = TalriRelNode.MonotonicNs();
                /* Newest presented picture first; an older position ends the search. */
                for (var age = 1; age <= pictureCount; age++)
                {
                    var picture = recentFilePictures![(nextPictureIndex - age + recentFilePictures.Length) % recentFilePictures.Length];
                    // A picture is attributed to the sample only if presented within 180 ms of it,
                    // or within half the duration for short clips; with a 200 ms clip the window
                    // is 100 ms, in nanoseconds.
                    if (System.Math.Abs(picture.At - sampleAt) <= System.Math.Min(180, Duration / 2) * 1_000_000L)
                    {
                        if (picture.Position == position) return picture.At;
                        // The ring is newest first and positions rise while playing, so once an
                        // older position appears no earlier entry can match.
                        if (picture.Position < position) break;
                    }
                }
                /* An older 32-picture history cannot prove present state.  After the bounded fresh-motion wait,
                   only one new presented position can be attributed to this exact snapshot. */
                if (Position >= position || observed >= deadline) return null;
                // One shared completion serves every waiter; NotifyFilePicture completes it and
                // clears it, so each presented picture wakes the current waiters once.
                waiting = (nextFilePicture ??=
                    new(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously)).Task;
                remaining = deadline - TalriRelNode.MonotonicNs();
            }
            if (remaining <= 0) return null;
            // Remaining is in nanoseconds and a tick is 100 ns; rounding up avoids a zero timeout
            // just before the deadline.
            try { await waiting.WaitAsync(System.TimeSpan.FromTicks((remaining + 99) / 100), token) .ConfigureAwait(false); }
            catch (System.TimeoutException) { return null; }
        }
    }

    internal async System.Threading.Tasks.Task WaitForFilePicture(System.Threading.CancellationToken token)
    {
        System.Threading.Tasks.Task waiting;
        lock (this)
        {
            // With nothing playing no picture will come, so the wait returns at once instead of
            // failing.
            if (!Prepared || !Play || Failed || Completed) return;
            waiting = (nextFilePicture ??= new(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously)).Task;
        }
        /* A permitted pause has no pictures; a playing native decoder must prove remote presentation is moving. */
        try { await waiting.WaitAsync(System.TimeSpan.FromMilliseconds(180), token).ConfigureAwait(false); }
        catch (System.TimeoutException) { throw new System.OperationCanceledException("No new picture was presented within the sample window.", token); }
    }

    internal void NotifyFilePicture()
    {
        lock (this) { nextFilePicture?.TrySetResult(); nextFilePicture = null; }
    }

    /* Freshness is not equality: pause is complete after a new clock; play needs actual presented movement. */
    internal System.Threading.Tasks.Task WaitForFileMovement(System.Threading.CancellationToken token)
    {
        lock (this)
        {
            // Already playing and moving, so the wait completes immediately rather than waiting
            // for a transition that has passed.
            if (Play && Moving && !Completed) return System.Threading.Tasks.Task.CompletedTask;
            return (firstFileMovement ??=
                new(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously)).Task.WaitAsync(token);
        }
    }

    internal void SetFileMoving(bool moving)
    {
        lock (this)
        {
            Moving = moving;
            // The movement waiter is released only when motion occurs while playing and not
            // completed, matching the fast-path test in WaitForFileMovement.
            if (moving && Play && !Completed && firstFileMovement != null)
            {
                firstFileMovement.TrySetResult(); firstFileMovement = null;
            }
        }
    }

    /* Called by the sink before sampling; positional motion is proof on hardware that lacks a position query. */
    internal bool PresentFileFrame(long position, long at, int seek, long revision, bool newLap = false)
    {
        lock (this)
        {
            // Frames from a superseded seek or playback revision are rejected so stale decoder
            // output cannot move Position.
            if (!Play || Completed || seek != SeekSequence || revision != EffectivePlaybackRevision) return false;
            /* A sink may return from its media wait while AttachFile is still installing the native sample.
               On seamless wraps: the backing file drives us and video engine. 
               Our wall clock takes us as per the cursor on a wrapping loop. */
            if (newLap && Loop) { NativeLoop = new(at, position, revision, seek); Speed = 1; }
            var attached = SampledAt > 0 && SampledPlaybackRevision == revision;
            // A repeated position on an attached sample is accepted without touching history or
            // waking waiters.
            if (attached && position == Position && !newLap) return true;
            if (GroupFile)
            {
                // History restarts on a new lap or a first attach, since positions from before the
                // wrap or the seek would break the descending search.
                if (!attached || newLap) pictureCount = 0;
                recentFilePictures ??= new (long, long)[32];
                recentFilePictures[nextPictureIndex] = (position, at);
                nextPictureIndex = (nextPictureIndex + 1) % recentFilePictures.Length;
                pictureCount = System.Math.Min(pictureCount + 1, recentFilePictures.Length);
            }
            // Motion needs an attached prior sample; the first frame after attach only establishes
            // the baseline.
            var moving = attached && (Moving || position > Position);
            Position = position;
            SampledAt = at; SampledSpeed = Speed; SampledPlaybackRevision = revision;
            SetFileMoving(moving);
            NotifyFilePicture();
            return true;
        }
    }

    internal System.Threading.Tasks.Task FileControlChange()
    {
        lock (this) return (fileControlChanged ??= new(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously)).Task;
    }

    internal void NotifyFileControl()
    {
        lock (this) { fileControlChanged?.TrySetResult(); fileControlChanged = null; }
    }

    /* Loop is the browser's seamless backing file, synchronized to our wall clock upon the cursor. */
    internal long BeginNativeFileLoop(long now)
    {
        long cursor;
        lock (this)
        {
            /* A remote GStreamer owner is the seamless backing file which already wrapped; keep
               its complete decoder and show the first wrapped picture instead of discarding it. */
            pictureCount = 0;
            cursor = 0;
            /* The browser's current lap is ordered by the epoch; a seek sample elsewhere invalidates it. */
            if (FileStart is { } seek && seek.Revision == EffectivePlaybackRevision && Duration > 0
                && SampledAt > 0 && now >= SampledAt && now >= seek.At)
            {
                var lapPosition = TalriRelNode.FilePositionAt(seek.Position, seek.At, now, Duration, true);
                // The elapsed lap position is trusted only in the first half of the file, and
                // never beyond the time since the last sample; otherwise the cursor stays at 0.
                if (lapPosition <= Duration / 2)
                    cursor = System.Math.Min(lapPosition, (now - SampledAt) / 1_000_000);
            }
            NativeLoop = new(now, cursor, EffectivePlaybackRevision, SeekSequence);
            // Clearing SampledAt marks the loop as waiting for its first sample, which
            // SampleNativeFilePosition checks before the wrap.
            SampledAt = 0; Moving = false; Speed = 1f;
        }
        return cursor;
    }

    /* Before the seamless wrap, the GStreamer EOS sample remains host cadence instead of the second file's zero. */
    internal void SampleNativeFilePosition(long position, long at, float speed, long revision, bool buffering)
    {
        lock (this)
        {
            pictureCount = 0;
            var beforeWrap = false;
            if (SampledAt == 0 && NativeLoop is { } loop && loop.Revision == revision && loop.Seek == SeekSequence)
            {
                beforeWrap = true;
                var elapsedMs = System.Math.Max(0L, at - loop.At) / 1_000_000.0;
                var frameMs = FileFrameRate > 0 ? 1000.0 / FileFrameRate : 1;
                // Before the wrap, a sample is accepted only if it advances no more than 1.5 times
                // the wall time plus one frame. For example at 25 fps with 100 ms elapsed from
                // loop position 0, positions 1 through 190 ms pass, while 0 or 300 are dropped.
                if (buffering || position <= loop.Position || position > loop.Position + elapsedMs * 1.5 + frameMs) return;
            }
            var positionMoved = Moving || Play && !Completed && (beforeWrap || position > Position);
            System.Threading.Interlocked.Exchange(ref Position, position);
            System.Threading.Interlocked.Exchange(ref SampledAt, at); SampledSpeed = speed;
            System.Threading.Interlocked.Exchange(ref SampledPlaybackRevision, revision);
            SetFileMoving(positionMoved);
        }
    }

    public void SeekFile(long position, bool announcedReplay = false, long startAtNs = 0, long startPositionMs = 0, bool joining = false)
    {
        lock (this)
        {
            // Pictures from before the seek must not satisfy a search for the new target, and
            // waiters are woken to re-check state.
            pictureCount = 0;
            NotifyFilePicture();
            /* A sample sequenced after this command may prove already-completed movement.  Keep the
               physical-human intent and seek target together; the next trailing decode installs it. */
            System.Threading.Interlocked.Exchange(ref SeekPosition, position);
            FileStart = startAtNs > 0 ? new(startAtNs, startPositionMs, PlaybackCommandRevision) : null;
            // The replay and join markers name the sequence number this seek is about to take, so
            // they match only samples produced by this very seek.
            System.Threading.Volatile.Write(ref ReplaySeekSequence, announcedReplay ? SeekSequence + 1 : 0);
            /* Marked before cancellation; GStreamer produces the hard output discontinuity used by Android. */
            System.Threading.Volatile.Write(ref JoinSeekSequence, joining ? SeekSequence + 1 : 0);
            System.Threading.Interlocked.Increment(ref SeekSequence);
            NotifyFileControl();
            // The in-flight read is cancelled last, after the new sequence and control
            // notification are visible to whoever restarts it.
            ActiveFileRead?.CancelAsync();
        }
    }
}

static class JsonFields
{
    public static System.Text.Json.JsonElement Object(this System.Text.Json.JsonElement value, string key)
    {
        // Missing keys and non-object values both give a default element of kind Undefined, so the
        // typed helpers below fall back instead of throwing.
        return value.ValueKind is System.Text.Json.JsonValueKind.Object
            && value.TryGetProperty(key, out var child) ? child : default;
    }
    public static string Str(this System.Text.Json.JsonElement value, string key) =>
        value.Object(key).ValueKind is System.Text.Json.JsonValueKind.String ? value.Object(key).GetString()! : "";
    /// <summary>
    /// Non-integer or out-of-range numbers give 0, the same as a missing key.
    /// </summary>
    public static long Int(this System.Text.Json.JsonElement value, string key) =>
        value.Object(key).ValueKind is System.Text.Json.JsonValueKind.Number
        && value.Object(key).TryGetInt64(out var number) ? number : 0;
    /// <summary>
    /// NaN distinguishes a missing or non-numeric value from a real 0.
    /// </summary>
    public static double Number(this System.Text.Json.JsonElement value, string key) =>
        value.Object(key).ValueKind is System.Text.Json.JsonValueKind.Number
        && value.Object(key).TryGetDouble(out var number) ? number : double.NaN;
    public static bool Flag(this System.Text.Json.JsonElement value, string key) =>
        value.Object(key).ValueKind is System.Text.Json.JsonValueKind.True;
}

sealed record SenderDisplay(string Id, string Name, string State, long PositionMs = -1,
    bool VisibleStall = false, long ObservedMs = 0);
sealed record VideoReference(long Position, long Duration, bool Loop, bool Playing, long At)
{
    long Elapsed => System.Math.Max(0, TalriRelNode.MonotonicNs() - At) / 1_000_000;
    /* Loop is presented by the backing file; despite reverse motion, Now stays in natural video time. */
    public long Now => Playing ? Loop ? (Position + Elapsed) % Duration : System.Math.Min(Duration, Position + Elapsed) : Position;
}
