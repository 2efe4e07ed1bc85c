namespace TalriRel.Windows;

internal sealed partial class TalriRelNode
{
    /// <summary>
    /// Whether the picture just painted ends a stall of the network: it stood for InputGapMs or
    /// more since the last paint, and its inputs only came back since then, in a run that began
    /// after that paint. A still screen keeps its inputs coming, so their run began earlier.
    /// </summary>
    public static bool SustainedInputGap(Incoming cast, long paintedAtMs, long lastInputMs, long inputsSincePaint) =>
        paintedAtMs > 0 && inputsSincePaint > 0 && lastInputMs - paintedAtMs >= LiveViewer.InputGapMs
        && Interlocked.Read(ref cast.InputRunStartMs) > paintedAtMs;
}
