using AppAnimation2d.App.Localization;

namespace AppAnimation2d.App.ViewModels;

/// <summary>
/// The eight 45° views of a turnaround. A view's meaning is positional
/// ("frame w is 45° clockwise of frame w-1"); these give the columns their real name
/// instead of a bare frame number.
/// </summary>
public static class TurnViewNames
{
    private const int Step = 45;

    // Localization keys, one per 45° step.
    private static readonly string[] Keys =
    [
        "turn.view.front",                  //   0°
        "turn.view.threequarter.right",     //  45°
        "turn.view.profile.right",          //  90°
        "turn.view.backthreequarter.right", // 135°
        "turn.view.back",                   // 180°
        "turn.view.backthreequarter.left",  // 225°
        "turn.view.profile.left",           // 270°
        "turn.view.threequarter.left"       // 315°
    ];

    /// <summary>
    /// The capture direction of frame <paramref name="view"/> in a turnaround of
    /// <paramref name="count"/> frames, in the current language.
    /// Empty when there is no turnaround to name.
    /// </summary>
    public static string Of(int view, int count)
    {
        if (count < 1) return "";
        // The double modulo keeps negative views in range: view -1 of 8 is 7, i.e. 315°. View 1 of
        // 12 is 30°, which has no name.
        var degrees = (int)Math.Round(360.0 * ((view % count + count) % count) / count);
        // The % Keys.Length maps a rounded 360° back to front.
        return degrees % Step == 0 ? Loc.T(Keys[degrees / Step % Keys.Length])
            : Loc.F("turn.view.degrees", degrees);
    }

    /// <summary>
    /// The nearest of <paramref name="count"/> views for a turn position <paramref name="u"/>,
    /// where each whole turn is 1.
    /// </summary>
    public static int Nearest(double u, int count)
    {
        if (count < 1) return 0;
        // Fractional part so negative and multi-turn positions work: u = -0.25 gives 0.75.
        var f = u - Math.Floor(u);
        // Rounding can reach count: u 0.95 of 8 gives 7.6 → 8, wrapped to 0.
        return (int)Math.Round(f * count) % count;
    }
}
