using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Nodes;
using AppAnimation2d.Rendering;
using AppAnimation2d.App.ViewModels;

namespace AppAnimation2d.App.Controls;

public sealed partial class DrawingCanvasControl : Control, IStrokeSelection
{
    /// <summary>Tracks which controller corner (or the rotate knob) is under the pointer
    /// and shows the matching arrow cursor. The cursor that was showing before is restored
    /// once the pointer leaves every corner.</summary>
    void HoverController(Point screen)
    {
        int hover = ControllerHoverAt(screen);
        // Skips work when the hovered corner is unchanged, so the cursor is not reassigned on
        // every pointer move.
        if (hover == _controllerHover)
            return;
        _controllerHover = hover;
        if (hover < 0)
        {
            Cursor? previous = _cursorBeforeController;
            if (previous is not null)
                Cursor = previous;
            _cursorBeforeController = null;
            return;
        }
        // Capture only on entering from no corner, so moving from one corner straight to another
        // keeps the original cursor rather than saving an arrow.
        if (_cursorBeforeController is null)
            _cursorBeforeController = Cursor;
        Cursor = hover == 4 ? RotateCursor.Get() : hover % 2 == 0 ? CornerNwCursor : CornerNeCursor;
    }

    /// <summary>Which controller corner is under <paramref name="screen"/>: 0–3 for the
    /// corners, 4 for the rotate knob, or −1 for none.</summary>
    int ControllerHoverAt(Point screen)
    {
        NodeId controller = LiveController;
        if (Tool != ToolKind.Select || IsPlaying || controller.IsNone)
            return -1;
        AnimationProject? project = Project;
        if (project is null)
            return -1;
        Point[]? corners = ControllerScreenCorners(project, controller);
        if (corners is null)
            return -1;
        int corner = ControllerCornerAt(corners, screen);
        if (corner >= 0)
            return corner;
        // Corners are tested before the rotate knob, so a corner wins wherever both are hit.
        if (ControllerHit(project, controller, screen, KeyModifiers.None) != ControllerDrag.Rotate)
            return -1;
        return 4;
    }

    /// <summary>Drops the controller-hover state without touching the current cursor.</summary>
    void ForgetControllerHover()
    {
        _cursorBeforeController = null;
        // Resetting to −1 lets the next hover over any corner set the cursor again instead of
        // being skipped as unchanged.
        _controllerHover = -1;
    }
}
