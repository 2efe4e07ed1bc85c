using System.Diagnostics;
using System.IO;

namespace TalriRel.Windows;

/// <summary>
/// FFmpeg and ffprobe, found beside the program first and then on PATH.
/// </summary>
static class LiveCodec
{
    public static string? Executable { get; } = Find("ffmpeg");
    public static string? Probe { get; } = Find("ffprobe");
    public static bool Available => Executable is not null;

    private static string? Find(string name)
    {
        var file = OperatingSystem.IsWindows() ? name + ".exe" : name;
        return new[] { AppContext.BaseDirectory }
            .Concat((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            .Select(folder => Path.Combine(folder, file))
            .FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// Starts FFmpeg with its output on a pipe. Standard input is a pipe only when input is set.
    /// Standard error is always drained, so FFmpeg never blocks on it; each line goes to
    /// stderrLine, and null follows the last.
    /// </summary>
    public static Process Start(List<string> arguments, bool input = false, Action<string?>? stderrLine = null)
    {
        var start = new ProcessStartInfo(Executable ?? throw new FileNotFoundException("FFmpeg was not found."), arguments)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardInput = input, RedirectStandardOutput = true, RedirectStandardError = true
        };
        var process = new Process { StartInfo = start };
        process.ErrorDataReceived += (_, line) => stderrLine?.Invoke(line.Data);
        process.Start();
        process.BeginErrorReadLine();
        return process;
    }

    /// <summary>Ends the process and its children; one that has already exited is left alone.</summary>
    public static void Stop(Process? process)
    {
        try { if (process is { HasExited: false }) process.Kill(true); }
        catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception) { }
    }
}
