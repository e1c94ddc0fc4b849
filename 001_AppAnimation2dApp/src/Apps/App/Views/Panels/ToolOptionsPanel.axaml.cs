using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using AppAnimation2d.App.ViewModels;
using AppAnimation2d.Core;

namespace AppAnimation2d.App.Views.Panels;

public sealed partial class ToolOptionsPanel : UserControl
{
    // Constructor: the built one is in src/AppAnimation2d.App/Views/Panels/ToolOptionsPanel.2.axaml.cs (InitializeComponent).

    private void OnPresetClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm || sender is not RadioButton { Tag: StrokePreset preset } button)
        {
            return;
        }

        if (preset == StrokePreset.Highlighter)
        {
            vm.StrokeWidth = Math.Max(vm.StrokeWidth, 8);
            vm.Opacity = 0.35;
            vm.StrokeStyle = vm.StrokeStyle with { Join = StrokeJoin.Smooth };
        }
        else if (preset == StrokePreset.Dash)
        {
            vm.StrokeStyle = vm.StrokeStyle with { DashArray = "8 4", Start = StrokeCap.Flat, End = StrokeCap.Flat, Profile = StrokeProfile.None };
        }
        else if (preset == StrokePreset.Taper)
        {
            vm.StrokeStyle = vm.StrokeStyle with { Profile = StrokeProfile.Taper, DashArray = null };
        }
        else
        {
            vm.StrokeStyle = vm.StrokeStyle with { DashArray = null, Start = StrokeCap.Round, End = StrokeCap.Round, Profile = StrokeProfile.None, Join = StrokeJoin.Smooth };
        }
    }

    private void OnStrokeStartClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm || sender is not RadioButton { Tag: StrokeCap cap })
        {
            return;
        }

        bool start = GroupName(sender) == "strokestart";
        vm.StrokeStyle = vm.StrokeStyle with
        {
            Start = start ? cap : vm.StrokeStyle.Start,
            End = start ? vm.StrokeStyle.End : cap,
        };
    }

    private void OnProfileClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm || sender is not RadioButton { Tag: StrokeProfile profile })
        {
            return;
        }

        vm.StrokeStyle = vm.StrokeStyle with { Profile = profile };
    }

    private void OnJoinClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm || sender is not RadioButton { Tag: StrokeJoin join })
        {
            return;
        }

        vm.StrokeStyle = vm.StrokeStyle with { Join = join };
    }

    private static string GroupName(object? sender) => sender is RadioButton { GroupName: { } name } ? name : string.Empty;
}
