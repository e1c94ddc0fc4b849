using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using AppAnimation2d.App.ViewModels;

namespace AppAnimation2d.App.Views.Panels;

/// <summary>The storyboard panel, a wrapping grid of every card. Drag a card's grip
/// to another slot to reorder it and double-tap it to draw it. The toolbar above
/// adds, duplicates, moves, deletes and exports cards and plays the animatic.</summary>
public sealed partial class StoryboardPanel : UserControl
{
    private const double DragDistance = 8;

    private StoryCardViewModel? _dragged;
    private Point _pressedAt;

    public StoryboardPanel()
    {
        InitializeComponent();
    }

    private StoryboardViewModel? Story => (DataContext as MainViewModel)?.Story;

    private void OnGripPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control grip
            || grip.DataContext is not StoryCardViewModel card
            || !e.GetCurrentPoint(grip).Properties.IsLeftButtonPressed) return;

        _dragged = card;
        _pressedAt = e.GetPosition(this);
        if (Story is not { } story) return;

        story.Selected = card;
        // In animatic view a press also jumps playback to the card's board position.
        if (story.Main.AnimaticView) story.Main.GoToPanel(story.Board.IndexOf(card.Id));
    }

    private void OnGripReleased(object? sender, PointerReleasedEventArgs e)
    {
        // Cleared before any return, so a release without a matching press, or a second release,
        // never moves a stale card.
        var dragged = _dragged;
        _dragged = null;
        if (dragged is null || Story is not { } story) return;

        var point = e.GetPosition(this);
        // Releases closer than DragDistance to the press count as a click and leave the order
        // unchanged.
        if (Point.Distance(point, _pressedAt) < DragDistance) return;

        // Hit-test the panel at the pointer rather than asking the grip, which
        // stays captured by the press.
        if (CardAt(point) is { } target && !ReferenceEquals(target, dragged))
            story.MoveTo(dragged, story.Board.IndexOf(target.Id));
    }

    private void OnGripDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (sender is Control { DataContext: StoryCardViewModel card } && Story is { } story)
        {
            story.Open(card);
            e.Handled = true;
        }
    }

    private StoryCardViewModel? CardAt(Point point)
    {
        // The hit element usually sits inside a card's template, so climb to the first control
        // bound to a card; empty space yields null.
        var hit = this.InputHitTest(point) as Visual;
        while (hit is not null)
        {
            if (hit is Control control && control.DataContext is StoryCardViewModel card)
                return card;
            hit = hit.GetVisualParent();
        }
        return null;
    }
}
