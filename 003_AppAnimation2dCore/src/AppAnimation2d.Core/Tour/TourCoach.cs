namespace AppAnimation2d.Core.Tour;

/// <summary>
/// After two failing tries the lesson stops insisting and offers help. A try counts only when
/// the score changed since the last one.
/// </summary>
public sealed class TourCoach
{
    /// <summary>Failing checks before the way up is offered.</summary>
    public const int HelpAfter = 2;

    private int _attempts;
    private int _lastScore;

    /// <summary>
    /// This becomes true once two tries with changed scores have been fed.
    /// </summary>
    public bool OffersHelp => _attempts >= HelpAfter;

    public void Begin(int score)
    {
        _attempts = 0;
        // Sets the baseline, so a first Feed with the starting score is not a try.
        _lastScore = score;
    }

    /// <summary>One try per fresh action: the same check run again on an unchanged score does not count.</summary>
    public void Feed(int score)
    {
        if (score == _lastScore) return;
        _lastScore = score;
        _attempts++;
    }
}
