using System;
using Avalonia.Controls;
using AppAnimation2d.App.Localization;

namespace AppAnimation2d.App.Docking;

/// <summary>
/// A panel's own window, for a panel that has been torn out. It holds the same
/// <see cref="PanelView"/> that would otherwise sit in a dock slot - every binding
/// is set up there rather than in here - and says what happened to it, and the
/// manager decides what that means.
///
/// It is a normal window with its own title bar: maximise, minimise and close are
/// provided by the platform. A close by the user is reported, while a close made
/// on the manager's behalf is not, so the two can be told apart.
/// </summary>
public sealed partial class PanelWindow : Window
{
    /// <summary>
    /// Which panel this is. Set when the window is made, since the layout that comes
    /// back names the panel by id and this is what lets it be told apart from the
    /// detached windows beside it.
    /// </summary>
    public string PanelId { get; } = "";

    /// <summary>The placement has been settled - the manager reads the geometry then.</summary>
    public event Action<PanelWindow>? BoundsSettled;

    /// <summary>The window was closed while still open, rather than because the layout changed.</summary>
    public event Action<PanelWindow>? ClosedByUser;

    /// <summary>The timer lets go only once moving or resizing has paused - resizing is one
    /// continuous action and settling once per point would be too often. Restarted by
    /// whatever moved the window.</summary>
    private readonly Avalonia.Threading.DispatcherTimer _settle =
        new() { Interval = TimeSpan.FromMilliseconds(350) };

    private bool _hostClosing;

    public PanelWindow()
    {
        InitializeComponent(true);
        // Every move or resize restarts the timer, so BoundsSettled fires 350 ms after the last
        // one.
        PositionChanged += (_, _) => Restart();
        Resized += (_, _) => Restart();
        _settle.Tick += (_, _) =>
        {
            // Stopped first so it fires once per pause rather than repeating.
            _settle.Stop();
            BoundsSettled?.Invoke(this);
        };
    }

    public PanelWindow(string panelId, string titleKey, Control content, object? dataContext)
        : this()
    {
        PanelId = panelId;
        DataContext = dataContext;
        Content = content;
        Bind(TitleProperty, new Avalonia.Data.Binding("[" + titleKey + "]")
        {
            Source = Loc.Instance
        });
    }

    /// <summary>Closes the window on the manager's behalf rather than the user's.</summary>
    public void CloseFromHost()
    {
        // Set before Close so OnClosing recognises this close and does not report it as the
        // user's.
        _hostClosing = true;
        _settle.Stop();
        // the PanelView is handed on before the window goes.
        Content = null;
        Close();
    }
    private void Restart()
    {
        // Moves of a window that is not yet shown start no timing.
        if (!IsVisible)
            return;
        _settle.Stop();
        _settle.Start();
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);
        // A cancelled close leaves the window open, so nothing is reported yet.
        if (_hostClosing || e.Cancel)
            return;

        // a close that has been accepted will not move again, and the settle tick
        // would otherwise describe a window that no longer exists.
        _settle.Stop();

        // Only WindowClosing counts as the user's close. Other reasons, such as application
        // shutdown, are not reported.
        if (e.CloseReason == WindowCloseReason.WindowClosing)
            ClosedByUser?.Invoke(this);
    }

}
