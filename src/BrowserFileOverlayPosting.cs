/*
 * Defines three immutable record structs that group timestamps, positions and revision counters;
 * being record structs, each compares by value across all its fields.
 */
using System.Threading.Channels;

namespace TalriRel.Windows;

internal readonly record struct FileStartAnchor(long At, long Position, long Revision);
internal readonly record struct FileFrameInterval(long FrameMs, long PostedAt, int Seek, long Revision, double PositionMs, double UntilMs, long At, float Speed, bool Playing);
internal readonly record struct NativeFileLoop(long At, long Position, long Revision, int Seek);
