using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using AppAnimation2d.App.Services;
using AppAnimation2d.App.ViewModels;
using AppAnimation2d.Core;

namespace AppAnimation2d.App.Views.Panels;

public sealed partial class ToolOptionsPanel : UserControl
{
    // Constructor: the built one is in src/AppAnimation2d.App/Views/Panels/ToolOptionsPanel.Actions.axaml.cs (InitializeComponent).

    /// <summary>A brush preset card: its knobs go onto the tool, and its style onto the selected strokes.</summary>
    private void OnPresetClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm || (sender as Control)?.Tag is not BrushPreset preset)
        {
            return;
        }

        var style = vm.ApplyPreset(preset);
        // Only brush, caps and profile are copied; the selection's other style fields, such as
        // Join, stay as they were.
        CanvasHost.Canvas?.ChangeSelectionStyle(s => s with { Brush = style.Brush, Start = style.Start, End = style.End, Profile = style.Profile });
    }

    /// <summary>A cap button of the older strip (radio group "strokestart" or "strokeend"): the same job as OnCapClick.</summary>
    private void OnStrokeStartClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm || sender is not RadioButton { Tag: StrokeCap cap })
        {
            return;
        }

        // Any group other than "strokestart", including none, is treated as the end cap.
        bool start = GroupName(sender) == "strokestart";
        if (start) vm.BrushStartCap = cap; else vm.BrushEndCap = cap;
        CanvasHost.Canvas?.ChangeSelectionStyle(s => start ? s with { Start = cap } : s with { End = cap });
    }

    /// <summary>A profile button of the older strip: the same job as OnProfileChanged.</summary>
    private void OnProfileClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm || sender is not RadioButton { Tag: StrokeProfile profile })
        {
            return;
        }

        // IndexOf gives -1 for a value not in the enum list; clamping makes that the first
        // profile. The index follows the enum's declaration order.
        vm.BrushProfileIndex = Math.Max(0, Array.IndexOf(Enum.GetValues<StrokeProfile>(), profile));
        // Read back from the view model so the selection gets the same profile the index resolves
        // to.
        var chosen = vm.BrushProfile;
        CanvasHost.Canvas?.ChangeSelectionStyle(s => s with { Profile = chosen });
    }

    /// <summary>A corner join button (Tag: a StrokeJoin, or its name): the default for the next stroke, and the selection's.</summary>
    private void OnJoinClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        StrokeJoin join;
        switch ((sender as Control)?.Tag)
        {
            case StrokeJoin j: join = j; break;
            // A string Tag must parse as a StrokeJoin name; anything else leaves both tool and
            // selection unchanged.
            case string name when Enum.TryParse(name, out StrokeJoin parsed): join = parsed; break;
            default: return;
        }

        vm.BrushJoin = join;
        CanvasHost.Canvas?.ChangeSelectionStyle(s => s with { Join = join });
    }

    private static string GroupName(object? sender) => sender is RadioButton { GroupName: { } name } ? name : string.Empty;
}
