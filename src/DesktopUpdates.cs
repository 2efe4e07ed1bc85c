/*
 * Fetches a release manifest on a two-day schedule, keeps the result as JSON in a per-user folder,
 * and offers newer releases through a modal prompt. The host calls Tick repeatedly. The first call
 * loads saved state, and later calls either start a background Check or, when no check is due, ask
 * DesktopUpdateState whether to prompt. The checking and showing flags keep the fetch and the
 * prompt apart, and Download is handed to the prompt to fetch and verify the installer.
 */
using System.IO;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;

namespace TalriRel.Windows;

/// <summary>
/// Saved state holds the last fetch time and the release found, which is null when that release is
/// not newer than the running build. It also holds when, and for which version, the user postponed.
/// </summary>
internal sealed record DesktopUpdateState(
    DateTimeOffset Checked = default,
    DesktopRelease? Release = null,
    DateTimeOffset Deferred = default,
    string? DeferredVersion = null)
{
    internal static readonly TimeSpan Interval = TimeSpan.FromDays(2);

    /// <summary>
    /// Due when the stamp is unset, lies in the future (clock turned back), or is at least two days
    /// old; e.g. a stamp 30 hours ago is not due, but one 49 hours ago is.
    /// </summary>
    internal static bool Due(DateTimeOffset stamp, DateTimeOffset now) =>
        stamp == default || stamp > now || now - stamp >= Interval;

    /// <summary>
    /// Needs a stored release newer than the installed version, and then one of these: a forced
    /// flag, a postponement recorded for another version, or a postponement at least two days old.
    /// </summary>
    internal bool ShouldOffer(string installed, DateTimeOffset now) => Release is { } release &&
        release.IsNewer(installed) &&
        (release.ForceUpdate || DeferredVersion != release.VersionName || Due(Deferred, now));
}

internal sealed class DesktopUpdates
{
    private static readonly Uri Origin = new("https://updates.example/download/");
    /// <summary>
    /// Redirects are not followed, so a 3xx reply fails both response checks. The infinite timeout
    /// leaves time limits to each call's cancellation token.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = System.Threading.Timeout.InfiniteTimeSpan
    };

    private readonly string directory = Path.Combine(
        Environment.GetEnvironmentVariable("MUPLEX_STATE_DIR") ??
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Muplex"),
        "updates");
    private string StatePath => Path.Combine(directory, "release-state.json");
    private DesktopUpdateState state = new();
    private bool checking, showing, initialized;
    private long nextCheck;

    internal void Tick(Window owner, bool canPrompt)
    {
        var now = DateTimeOffset.UtcNow;
        var monotonic = Environment.TickCount64;
        // An unreadable or corrupt file leaves the default record, whose unset Checked makes a
        // fetch due at once.
        if (!initialized)
        {
            initialized = true;
            try
            {
                state = JsonSerializer.Deserialize<DesktopUpdateState>(File.ReadAllText(StatePath)) ?? new();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
            // Carries the schedule across restarts: a check 30 hours ago gives a monotonic
            // deadline 18 hours away.
            if (!DesktopUpdateState.Due(state.Checked, now))
                nextCheck = monotonic + (long)(DesktopUpdateState.Interval - (now - state.Checked)).TotalMilliseconds;
        }
        if (checking || showing) return;
        if (monotonic >= nextCheck)
        {
            nextCheck = monotonic + (long)DesktopUpdateState.Interval.TotalMilliseconds;
            // Checked is stamped before fetching and Check saves it first, so a failed fetch still
            // waits the full interval.
            state = state with { Checked = now };
            checking = true;
            _ = Check();
        }
        else if (canPrompt && state.ShouldOffer(TalriRelText.Version, now))
        {
            showing = true;
            try
            {
                var release = state.Release!;
                var prompt = new DesktopUpdatePrompt(owner, release, Download);
                prompt.ShowDialog();
                // A started install closes the owner, and an optional release records the
                // postponement. A forced release reappears on a later tick unless exit was
                // requested.
                if (prompt.InstallStarted) owner.Close();
                else if (!release.ForceUpdate)
                {
                    state = state with { Deferred = DateTimeOffset.UtcNow, DeferredVersion = release.VersionName };
                    Save();
                }
                else if (prompt.ExitRequested) owner.Close();
            }
            finally
            {
                showing = false;
            }
        }
    }

    private void Save()
    {
        // The state is written to a uniquely named temporary file and then renamed over the
        // target, so a failed write never replaces the saved file. The finally removes the
        // temporary file if the rename did not happen.
        var candidate = StatePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            Directory.CreateDirectory(directory);
            File.WriteAllText(candidate, JsonSerializer.Serialize(state));
            File.Move(candidate, StatePath, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Trace.TraceWarning("Muplex update state: {0}", ex.Message);
        }
        finally
        {
            TryDelete(candidate);
        }
    }

    private async Task Check()
    {
        try
        {
            Save();
            // One eight-second budget covers both headers and body, and the buffered body is
            // capped at 8192 bytes.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            using var response = await Client.GetAsync(new Uri(Origin, "windows-release.json"),
                HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            response.EnsureSuccessStatusCode();
            await response.Content.LoadIntoBufferAsync(8192, timeout.Token);
            var release = DesktopRelease.Read(await response.Content.ReadAsStringAsync(timeout.Token));
            if (release is null) return;
            var previous = state.Release;
            // Keeps a stored valid release that is newer than the fetched manifest; e.g. stored
            // 2.4 wins over fetched 2.3.
            if (previous is not null && previous.Valid &&
                Version.Parse(previous.ShortVersion) > Version.Parse(release.ShortVersion)) return;
            state = state with { Release = release.IsNewer(TalriRelText.Version) ? release : null };
            Save();
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or OperationCanceledException
            or JsonException or InvalidOperationException or KeyNotFoundException or FormatException)
        {
            Trace.TraceWarning("Muplex update check: {0}", ex.Message);
        }
        finally
        {
            checking = false;
        }
    }

    private static void TryDelete(string file)
    {
        try { File.Delete(file); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private async Task<string> Download(DesktopRelease release, IProgress<double> progress, CancellationToken token)
    {
        Directory.CreateDirectory(directory);
        var final = Path.Combine(directory, release.FileName);
        // The random suffix keeps a leftover partial file from colliding with a new download or
        // with the final installer.
        var part = final + "." + Guid.NewGuid().ToString("N") + ".partial";
        try
        {
            using (var response = await Client.GetAsync(new Uri(Origin, release.FileName),
                       HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
            {
                // Rejects any status other than 200, and any declared Content-Length that differs
                // from the manifest size. A missing length is caught by the byte count below.
                if (response.StatusCode != HttpStatusCode.OK ||
                    response.Content.Headers.ContentLength is { } expectedLength &&
                    expectedLength != release.Size)
                    throw new InvalidDataException("Incomplete installer response");
                using var content = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                using (var output = new FileStream(part, FileMode.CreateNew, FileAccess.Write,
                           FileShare.None, 131072, true))
                {
                    var buffer = new byte[131072];
                    long total = 0, lastProgress = 0;
                    int read;
                    // Stops as soon as the count passes the manifest size. Progress is reported
                    // each megabyte and at the end; e.g. with full reads the first report comes
                    // after 1,048,576 bytes.
                    while ((read = await content.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
                    {
                        total += read;
                        if (total > release.Size) throw new InvalidDataException("Installer too long");
                        hash.AppendData(buffer, 0, read);
                        await output.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
                        if (total - lastProgress >= 1_048_576 || total == release.Size)
                        {
                            progress.Report(100.0 * total / release.Size);
                            lastProgress = total;
                        }
                    }
                    // Length and SHA-256 must both match the manifest, compared in constant time.
                    // Leaving this block closes the file so it can be renamed.
                    if (total != release.Size ||
                        !CryptographicOperations.FixedTimeEquals(hash.GetHashAndReset(),
                            Convert.FromHexString(release.Sha256)))
                        throw new InvalidDataException("Installer digest mismatch");
                }
                token.ThrowIfCancellationRequested();
                // The file gets an exe extension before the signature check, and only a signed
                // file replaces the final installer. Both finally blocks delete whichever
                // temporary file remains.
                var candidate = Path.ChangeExtension(part, "exe");
                File.Move(part, candidate);
                try
                {
                    if (!UpdateSignature.Valid(candidate)) throw new InvalidDataException("Unexpected installer signature");
                    token.ThrowIfCancellationRequested();
                    File.Move(candidate, final, true);
                }
                finally
                {
                    TryDelete(candidate);
                }
                return final;
            }
        }
        finally
        {
            TryDelete(part);
        }
    }
}
