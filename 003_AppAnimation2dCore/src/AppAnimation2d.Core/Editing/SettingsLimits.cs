namespace AppAnimation2d.Core;

/// <summary>
/// 设置项的取值范围和可选值,集中放在一处供设置界面和设置读取共用。
/// </summary>
public static class SettingsLimits
{
    /// <summary>Theme identifiers.</summary>
    public const string DarkTheme = "dark";
    public const string LightTheme = "light";

    //Pace of the agent's actions.
    public const string InstantAgentPace = "instant";
    /// <summary>
    /// AgentPace also returns this value for any unrecognised or null pace string.
    /// </summary>
    public const string NormalAgentPace = "normal";
    public const string SlowAgentPace = "slow";

    /// <summary>界面缩放的下限和上限。</summary>
    public const double MinScale = 0.8, MaxScale = 1.6;

    /// <summary>悬浮提示的延迟范围(毫秒)。</summary>
    public const int MinTooltipDelayMs = 100, MaxTooltipDelayMs = 2000;

    /// <summary>Brush setting limits.</summary>
    public const double MinBrushSize = 1, MaxBrushSize = 80;
    public const double MaxSmoothing = 0.9, MaxStabilizer = 80, MaxHardness = 1;

    /// <summary>Upper limit of the audio latency, in milliseconds.</summary>
    public const int MaxAudioLatencyMs = 500;

    /// <summary>
    /// Only "instant" and "slow" pass through; everything else, including null, becomes "normal". A
    /// stored setting therefore always resolves to one of the three paces.
    /// </summary>
    public static string AgentPace(string pace) =>
        pace is InstantAgentPace or SlowAgentPace ? pace : NormalAgentPace;

    /// <summary>Clamp the value to [min, max]; a non-finite value yields the fallback.</summary>
    public static double Clamp(double value, double min, double max, double fallback) =>
        double.IsFinite(value) ? Math.Clamp(value, min, max) : fallback;
}
