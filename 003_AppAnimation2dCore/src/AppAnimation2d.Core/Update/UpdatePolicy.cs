namespace AppAnimation2d.Core.Update;

/// <summary>
/// When a check is due, and which findings are worth saying out loud. Pure, so the automatic
/// cadence and the skip rule are testable without a network.
/// </summary>
public static class UpdatePolicy
{
    /// <summary>
    /// How long to wait between automatic checks. Long enough that opening the editor and
    /// closing it again costs nothing; short enough that a fix arrives the same working day.
    /// </summary>
    public static readonly TimeSpan Interval = TimeSpan.FromHours(20);

    /// <summary>
    /// True when an automatic check should run: never checked, checked a whole
    /// <see cref="Interval"/> ago or more, or checked at a time later than now. A moved clock
    /// therefore re-checks rather than going quiet for years.
    /// </summary>
    public static bool IsDue(DateTime? lastChecked, DateTime now) =>
        lastChecked == null || now - lastChecked.Value >= Interval || lastChecked.Value > now;

    /// <summary>
    /// Whether a release should be offered. It has to be a real step up, and it is not offered
    /// again for a version the person deliberately passed over. A manual check ignores that:
    /// having gone to the menu, knowing is the point.
    /// </summary>
    public static bool Offers(string? candidate, string current, string? skipped, bool manual) =>
        UpdateVersion.IsNewer(candidate, current) && (manual || !SameVersion(candidate, skipped));

    /// <summary>Whether <paramref name="a"/> and <paramref name="b"/> name the same release.</summary>
    private static bool SameVersion(string? a, string? b) =>
        UpdateVersion.TryRead(a, out Version va) && UpdateVersion.TryRead(b, out Version vb) &&
        va == vb;
}
