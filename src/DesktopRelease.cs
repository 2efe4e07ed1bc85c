using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalriRel.Windows;

/// <summary>
/// A release as the server describes it in windows-release.json. The state file stores it with
/// the same field names, so a stored release reads back as the server sent it.
/// </summary>
internal sealed record DesktopRelease(
    [property: JsonPropertyName("versionName")] string VersionName,
    [property: JsonPropertyName("shortVersion")] string ShortVersion,
    [property: JsonPropertyName("forceUpdate")] bool ForceUpdate,
    [property: JsonPropertyName("fileName")] string FileName,
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("sha256")] string Sha256)
{
    /// <summary>
    /// Null for JSON that is not a whole, valid release; a body that is not JSON at all throws
    /// JsonException, which the check logs.
    /// </summary>
    internal static DesktopRelease? Read(string json) =>
        JsonSerializer.Deserialize<DesktopRelease>(json) is { Valid: true } release ? release : null;

    /// <summary>
    /// Missing fields arrive as null or zero, from the server or an edited state file. The file
    /// name is joined to the updates folder and the download address, so it must not name a
    /// folder.
    /// </summary>
    internal bool Valid => !string.IsNullOrEmpty(VersionName) &&
        Version.TryParse(ShortVersion, out _) &&
        !string.IsNullOrEmpty(FileName) && FileName is not ("." or "..") &&
        FileName.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 &&
        Size > 0 &&
        Sha256 is { Length: 64 } && Sha256.All(char.IsAsciiHexDigit);

    /// <summary>
    /// Compares as numbers, so 1.10 is after 1.9, and missing parts count as zero, so 1.2 and
    /// 1.2.0 are the same release. Nothing is offered over an installed version that does not parse.
    /// </summary>
    internal bool IsNewer(string installed) => Valid && Version.TryParse(installed, out var current) &&
        Whole(Version.Parse(ShortVersion)) > Whole(current);

    private static Version Whole(Version version) =>
        new(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));
}
