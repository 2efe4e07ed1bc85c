using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows.Media.Imaging;

namespace TalriRel.Windows;

/// <summary>
/// What the window knows of a file it is about to cast: its picture size, its length in ms and a
/// poster to show while it waits.
/// </summary>
sealed class MediaDetails(int width, int height, long duration, BitmapSource? poster)
{
    public const string ImagePickerPattern = "*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.webp;*.tif;*.tiff";

    public int Width { get; } = width;
    public int Height { get; } = height;
    public long Duration { get; } = duration;
    public BitmapSource? Poster { get; } = poster;

    public static bool IsImagePath(string path) =>
        ImagePickerPattern.Split(';').Contains("*" + Path.GetExtension(path).ToLowerInvariant());

    /// <summary>
    /// The first picture stream's size and frame rate and the file's length in ms, through
    /// ffprobe; an image has no length.
    /// </summary>
    public static async Task<(int Width, int Height, long Duration, double FrameRate)> ReadDimensions(string path, CancellationToken token)
    {
        var start = new ProcessStartInfo(LiveCodec.Probe ?? throw new FileNotFoundException("ffprobe was not found."),
            ["-v", "error", "-select_streams", "v:0", "-show_entries", "stream=width,height,avg_frame_rate:format=duration",
             "-of", "json", path])
        { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
        using var process = Process.Start(start) ?? throw new IOException("ffprobe did not start.");
        using var stop = token.Register(() => LiveCodec.Stop(process));
        using var json = await JsonDocument.ParseAsync(process.StandardOutput.BaseStream, cancellationToken: token);
        await process.WaitForExitAsync(token);
        var root = json.RootElement;
        var stream = root.Object("streams") is { ValueKind: JsonValueKind.Array } streams ? streams.EnumerateArray().FirstOrDefault() : default;
        double.TryParse(root.Object("format").Str("duration"), NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds);
        // The rate is a fraction such as "30000/1001"; "0/0" means unknown.
        var rate = stream.Str("avg_frame_rate").Split('/') is [var n, var d]
            && double.TryParse(n, CultureInfo.InvariantCulture, out var num) && double.TryParse(d, CultureInfo.InvariantCulture, out var den) && den > 0
            ? num / den : 0;
        return ((int)stream.Int("width"), (int)stream.Int("height"), (long)Math.Round(seconds * 1000), rate);
    }

    /// <summary>
    /// A frozen picture of the file no wider than 960 pixels: the image itself, or a video's first
    /// picture through FFmpeg; null when the video gives none.
    /// </summary>
    public static async Task<BitmapSource?> ReadPoster(string kind, string path, int width, int height, CancellationToken token)
    {
        byte[] bytes;
        if (kind == "image") bytes = await File.ReadAllBytesAsync(path, token);
        else
        {
            using var process = LiveCodec.Start(["-hide_banner", "-loglevel", "error", "-nostdin", "-i", path,
                "-frames:v", "1", "-f", "image2pipe", "-c:v", "png", "pipe:1"]);
            using var stop = token.Register(() => LiveCodec.Stop(process));
            using var picture = new MemoryStream();
            await process.StandardOutput.BaseStream.CopyToAsync(picture, token);
            bytes = picture.ToArray();
            if (bytes.Length == 0) return null;
        }
        var poster = new BitmapImage();
        poster.BeginInit();
        poster.CacheOption = BitmapCacheOption.OnLoad;
        if (width > 960) poster.DecodePixelWidth = 960;
        poster.StreamSource = new MemoryStream(bytes);
        poster.EndInit();
        poster.Freeze();
        return poster;
    }
}
