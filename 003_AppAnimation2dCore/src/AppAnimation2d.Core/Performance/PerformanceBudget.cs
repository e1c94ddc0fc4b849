namespace AppAnimation2d.Core;

/// Limits chosen by performance profile: the undo memory ceiling and whether effects run in draft quality.
public sealed record PerformanceBudget(long UndoBytes, bool DraftEffects = false)
{
    /// <summary>
    /// 96L &lt;&lt; 20 is 96 MiB. Any profile other than Lightweight and Standard gets 768 MiB.
    /// </summary>
    public static PerformanceBudget For(PerformanceProfile profile) => profile switch
    {
        PerformanceProfile.Lightweight => new PerformanceBudget(96L << 20, DraftEffects: true),
        PerformanceProfile.Standard => new PerformanceBudget(256L << 20),
        _ => new PerformanceBudget(768L << 20)
    };
}
